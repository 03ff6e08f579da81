// Stand-in support: hands a managed object out as a real COM object, so that the handlers'
// Marshal.ReleaseComObject works on the stand-ins' objects under Mono (shared/STANDIN-COM.md).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace StandIns
{
	public static class ComObjects
	{
		private delegate int QueryInterfaceFn(IntPtr self, ref Guid iid, out IntPtr ppv);
		private delegate int AddRefFn(IntPtr self);

		private static readonly List<object> KeepAlive = new List<object>();
		private static readonly Guid IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
		private static readonly Guid IDispatch = new Guid("00020400-0000-0000-C000-000000000046");

		/// <summary>
		/// An RCW over a copy of the object's COM interface pointer, whose QueryInterface answers
		/// IUnknown with the copy, so that it stays a COM object when a call hands it back.
		/// </summary>
		public static object AsComObject(object target, Type iface)
		{
			var ccw = Marshal.GetComInterfaceForObject(target, iface);
			var ccwTable = Marshal.ReadIntPtr(ccw);
			var slots = 3 + iface.GetMethods().Length;
			var table = Marshal.AllocHGlobal(slots * IntPtr.Size);
			for (var i = 0; i < slots; i++)
			{
				Marshal.WriteIntPtr(table, i * IntPtr.Size, Marshal.ReadIntPtr(ccwTable, i * IntPtr.Size));
			}
			var baseQuery = (QueryInterfaceFn)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(ccwTable), typeof(QueryInterfaceFn));
			var addRef = (AddRefFn)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(ccwTable, IntPtr.Size), typeof(AddRefFn));
			var iid = iface.GUID;
			QueryInterfaceFn query = (IntPtr self, ref Guid id, out IntPtr result) =>
			{
				if (id == iid || id == IUnknown)
				{
					result = self;
					addRef(self);
					return 0;
				}
				if (id == IDispatch)
				{
					result = IntPtr.Zero;
					return unchecked((int)0x80004002);
				}
				return baseQuery(ccw, ref id, out result);
			};
			lock (KeepAlive)
			{
				KeepAlive.Add(query);
				KeepAlive.Add(target);
			}
			Marshal.WriteIntPtr(table, 0, Marshal.GetFunctionPointerForDelegate(query));
			var copy = Marshal.AllocHGlobal(2 * IntPtr.Size);
			Marshal.WriteIntPtr(copy, 0, table);
			Marshal.WriteIntPtr(copy, IntPtr.Size, Marshal.ReadIntPtr(ccw, IntPtr.Size));
			return Marshal.GetObjectForIUnknown(copy);
		}
	}
}
