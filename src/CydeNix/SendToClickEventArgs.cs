/*
 * Event arguments carrying a single read-write file name string.
 */
using System;

namespace CydeNix
{
	public class SendToClickEventArgs : System.EventArgs
	{
		protected string m_strFileName;
		public string FileName { get {return m_strFileName;} set {m_strFileName = value;} }
	}
}
