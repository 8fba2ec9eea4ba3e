/*
 * Turns a managed object into a raw COM pointer for a requested interface ID. FromManaged gets an
 * unmanaged identity pointer from ComOrWinRTObjectMarshaller, queries it for the interface, and
 * frees the identity in a finally block, so the caller keeps only the queried reference.
 */
using global::System.Runtime.CompilerServices;

namespace Windows.Win32;

/// <summary>Defines out pointer helper methods for COM types.</summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
[global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0040:Add accessibility modifiers", Justification = "Preexisting, not worth changing.")]
static internal class ComOutPtr
{
	unsafe internal static void* FromManaged(object? value, in global::System.Guid iid)
	{
		// A null object maps to a null pointer without calling the marshaller.
		if (value is null)
		{
			return default;
		}

		nint identity = GetIdentity(value);
		try
		{
			int hr;
			nint iface;
			hr = QueryInterface(identity, in iid, out iface);
			if (hr < 0)
			{
				// A failing HRESULT can still come with a non-zero pointer, which is released
				// before throwing so it doesn't leak.
				if (iface != 0)
				{
					global::System.Runtime.InteropServices.Marshal.Release(iface);
				}

				global::System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(hr);
			}

			return (void*)iface;
		}
		finally
		{
			FreeIdentity(identity);
		}
	}

	private static int QueryInterface(nint identity, in global::System.Guid iid, out nint requestedInterface)
	{
		global::System.Guid iid_local = iid;
		return global::System.Runtime.InteropServices.Marshal.QueryInterface(identity, in iid_local, out requestedInterface);
	}

	private static nint GetIdentity(object value) => ComOrWinRTObjectMarshaller.ConvertToUnmanaged(value);

	private static void FreeIdentity(nint identity) => ComOrWinRTObjectMarshaller.Free(identity);
}
