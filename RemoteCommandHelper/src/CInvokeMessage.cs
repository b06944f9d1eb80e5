/*
 * Defines a named-message form of a call (sender, receiver, method, parameters) and the
 * per-connection buffer state the invoke manager uses to reassemble received frames.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.Net.Sockets;
using System.IO;

namespace RemoteCommandHelper
{
	/// <summary>
	/// Summary description for CInvokeMessage.
	/// </summary>

	[Serializable]
	public class CInvokeMessage
	{
		public String m_sSender;
		public String m_sReceiver;
		public String m_sMethodName;
		public Object[] m_Parameters;

		public CInvokeMessage()
		{
		}
	}

	public class CReceiveCommandData
	{
		/// <summary>
		/// Caps every send and receive chunk, and must be at least the header length.
		/// </summary>
		public const int BufSize = 4096;
		public byte[] m_Buf = new byte[BufSize];
		public MemoryStream m_Data;
		public Int32 m_iCommandSize;
		public Int32 m_iBytesReceived;

	
		public CReceiveCommandData()
		{
			m_Data = new MemoryStream();
		}
	}

}
