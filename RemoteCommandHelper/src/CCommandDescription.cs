/*
 * Fixed-length header sent before every command body to carry the body's byte size. Its length is
 * measured once by serializing an empty instance. Only int fields change between instances, so
 * every header serializes to that same length. This lets the receiver read exactly that many
 * bytes, deserialize them, and then know how long the body is.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace RemoteCommandHelper
{
	/// <summary>
	/// Summary description for CCommandDescription.
	/// </summary>
	[Serializable]
	public class CCommandDescription
	{
		private static int m_iSerializeSize;
		private int m_iCommandVersion;
		private int m_iCommandSize;

		/// <summary>
		/// Runs before any use of BinaryLen, so header reads always know their length.
		/// </summary>
		static CCommandDescription()
		{
			BinaryFormatter f = new BinaryFormatter();
			MemoryStream s = new MemoryStream();
			CCommandDescription c = new CCommandDescription();
			f.Serialize(s, c);
			m_iSerializeSize = System.Convert.ToInt32(s.Position);
		}
		public static CCommandDescription Deserialze(byte[] Buf)
		{
			BinaryFormatter f = new BinaryFormatter();
			f.Binder = new CAllowedTypesBinder(typeof(CCommandDescription));
			// Reads only the first BinaryLen bytes of Buf, and the binder admits only this type.
			MemoryStream s = new MemoryStream(Buf, 0, CCommandDescription.BinaryLen, false);
			return (CCommandDescription)f.Deserialize(s);
		}

		public CCommandDescription()
		{
			
		}

		public CCommandDescription(int iCommandVersion, int iCommandSize)
		{
			m_iCommandVersion = iCommandVersion;
			m_iCommandSize = iCommandSize;
		}

		public static int BinaryLen
		{
			get
			{
				return m_iSerializeSize;
			}
		}

		public int CommandSize
		{
			get
			{
				return m_iCommandSize;
			}
		}

	}
}
