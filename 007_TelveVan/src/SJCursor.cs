using System.Reflection;
using System.Windows.Forms;
using System.Collections;

namespace TelveVan
{
	/// <summary>
	///   SJCursor provides cursor management services for SJRetail.
	/// </summary>
	public class SJCursor
	{
		/// <summary>
		///   This enumeration defines the four kinds of wait cursors available
		///   for SJRetail.
		/// </summary>
		public enum CURSORS {
			/// <summary>The operator should swipe a card</summary>
			WAIT_SWIPE,
			/// <summary>The operator should enter a PIN</summary>
			WAIT_PIN, 
			/// <summary>We're waiting on Lorvelin for a response</summary>
			WAIT_LORVELIN, 
			/// <summary>The operator should wait for some internal rountine to complete</summary>
			WAIT
		};

		/// <summary>
		///   When invoked, this function loads a wait cursor of the requested type
		///   from the assembly's resources.
		/// 
		///   The current cursor is then pushed to the top of a cursor stack, and
		///   the new wait cursor is displayed as the current cursor.
		/// </summary>
		/// 
		/// <param name="cursor_type">
		///   An enumerated type <c>CURSORS</c>, indicating the kind of wait cursor to
		///   display. If <c>cursor_type</c> is invalid or the cursor cannot be loaded,
		///   no action is taken.
		/// </param>
		public static void Push(SJCursor.CURSORS cursor_type)
		{
			// Push, Pop and the stack are static, so the stack is shared by every caller in the
			// process.
			string cursor_name = null;
			System.Windows.Forms.Cursor a_cursor;
			
			switch (cursor_type) {
				case CURSORS.WAIT_SWIPE:	cursor_name = "EW_06.CUR";	break;
				case CURSORS.WAIT_PIN:		cursor_name = "H_WE.CUR";	break;
				case CURSORS.WAIT_LORVELIN:	cursor_name = "BUSY_IL.CUR";	break;
				case CURSORS.WAIT:			cursor_name = "WAIT07.CUR";	break;
				default:									return;
			}
			if (cursor_name != null) {
				a_cursor = null;
				try {
					// The resource name is the default namespace, then the "Cursors" folder, then
					// the file name. If the resource is missing or loading fails, a_cursor stays
					// null.
					a_cursor = new Cursor(Assembly.GetExecutingAssembly().GetManifestResourceStream("TelveVan.Cursors." + cursor_name));
				} catch {}
				// The stack grows only when a cursor was actually set. A Push that fails leaves
				// nothing for Pop to undo, so a matching Pop would restore an older cursor.
				if (a_cursor != null) {
					s.Push(System.Windows.Forms.Cursor.Current);
					System.Windows.Forms.Cursor.Current = a_cursor;
				}
			}
		}

		/// <summary>
		///   Replaces the current cursor with the most recently pushed cursor, or,
		///   if the cursor stack is empty, has no effect.
		/// </summary>
		public static void Pop()
		{
			// If the stack is empty, Pop leaves the current cursor as it is.
			if (s.Count > 0)
				System.Windows.Forms.Cursor.Current = (System.Windows.Forms.Cursor)s.Pop();
		}

		/// <summary>
		///   This function is not for public consumption.
		/// 
		///   The constructor is private, as this class is not intended to be instantiable.
		/// </summary>
		private SJCursor()
		{
		}

		private static Stack s = new Stack();
	}
}
