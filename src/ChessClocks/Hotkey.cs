/*
 * Registers a global hotkey on a form's window, with no modifier keys, using a global atom as its
 * id; Dispose unregisters it and deletes the atom.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ChessClocks
{
	class Hotkey : IDisposable
	{
		[DllImport("user32.dll", SetLastError = true)]
		static extern bool RegisterHotKey(IntPtr hWnd, int id, int fsModifiers, int vk);
		[DllImport("user32.dll", SetLastError = true)]
		static extern bool UnregisterHotKey(IntPtr hWnd, int id);
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern Int16 GlobalAddAtom(string s);
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern Int16 GlobalDeleteAtom(Int16 a);        

		IntPtr hWnd;
		short KeyID;
		static int ID;

		private Hotkey() { }
		public Hotkey(Form f, Keys k)
		{
			// Without a form handle nothing is registered, and hWnd and KeyID stay zero.
			if (f == null || !f.IsHandleCreated) return;
			hWnd = f.Handle;
			string tid = Thread.CurrentThread.ManagedThreadId.ToString("X8");
			// The atom name joins the thread id, the type name and a static counter, so each
			// instance gets a different name.
			string name = tid + GetType().FullName + ID.ToString();
			ID++;
			KeyID = GlobalAddAtom(name);
			if (KeyID == 0) return;
			RegisterHotKey(hWnd, KeyID, 0, (int)k);
		}

		public void Dispose()
		{
			UnregisterHotKey(hWnd, KeyID);
			GlobalDeleteAtom(KeyID);
		}
	}
}
