/*
 * Handles each encrypted connection that carries method calls between two peers. AddConnection
 * first runs a blocking handshake: the client sends its RSA public key, and the server answers
 * with an RC2 key encrypted under it, followed by the IV. The connection state is then stored in
 * the sender's ObjectTag and an asynchronous receive loop starts. SendMethod wraps a call in a
 * command, then compresses it, encrypts it and puts a header in front. It either starts a send
 * chain or queues the frame, so only one chain runs at a time. Each received frame is decrypted
 * and run on the first receiver that has the named method. Every error reports through
 * ReportRemotingError and ends in DisconnectInternal.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Net.Sockets;
using System.Reflection;
using System.Collections;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace RemoteCommandHelper
{
	/// <summary>
	/// Per-connection state shared by the send chain, the receive callbacks and the receiver
	/// methods. It is reachable only through ObjectTag.m_Tag, which RemoveConnection sets to null.
	/// </summary>
	public class RemotingConnectionData
	{
		/// <summary>
		/// Receive state for the frame being read; it is created once in BeginReceiveMethod and
		/// reset after each command.
		/// </summary>
		public CReceiveCommandData m_CurrentCommandData;
		/// <summary>
		/// Frame now being sent and how many of its bytes the socket has accepted so far.
		/// </summary>
		public MemoryStream m_CurrentlySendingStream;
		public Int32 m_CurrentlySentBytes;
		/// <summary>
		/// Frames waiting while m_bSending is true; it is read and written only under lock(rc).
		/// </summary>
		public Queue m_CommandQueue;
		/// <summary>
		/// Searched front to back for a method by name, so receivers inserted at index 0 take
		/// precedence.
		/// </summary>
		public ArrayList m_Receivers;
		public Object m_oSender;
		public Socket m_s;
		/// <summary>
		/// True while a BeginSend chain is running; it is set and cleared under lock(rc).
		/// </summary>
		public bool m_bSending;
		/// <summary>
		/// RC2 key and IV agreed in the handshake and used for every command in both directions.
		/// </summary>
		public byte[] m_Key;
		public byte[] m_IV;
		/// <summary>
		/// Counts header and body bytes, including partial reads.
		/// </summary>
		public UInt64 TotalBytesReceived = 0;

		public RemotingConnectionData()
		{
			m_CommandQueue = new Queue();
			m_Receivers = new ArrayList();
			m_bSending = false;
		}
	}

	/// <summary>
	/// Lets a BinaryFormatter read only the given types from the peer; strings and arrays of
	/// primitives need no type and pass as they are.
	/// </summary>
	public class CAllowedTypesBinder : SerializationBinder
	{
		private Type[] m_AllowedTypes;

		public CAllowedTypesBinder(params Type[] AllowedTypes)
		{
			m_AllowedTypes = AllowedTypes;
		}

		/// <summary>
		/// Compares only FullName and ignores the assembly name. A type not in the list throws,
		/// which fails the Deserialize call reading it.
		/// </summary>
		public override Type BindToType(String sAssemblyName, String sTypeName)
		{
			foreach(Type t in m_AllowedTypes)
			{
				if(t.FullName == sTypeName)
					return t;
			}
			throw new SerializationException("Unexpected type " + sTypeName + " from the peer");
		}
	}

	/// <summary>
	/// Summary description for CInvokeManager.
	/// </summary>
	public class CInvokeManager
	{
		public delegate void OnRemotingErrorCallback(Exception e);
		/// <summary>
		/// Optional hook; null is allowed. It runs on socket callback threads before the connection
		/// is dropped.
		/// </summary>
		public static OnRemotingErrorCallback ReportRemotingError;

		public delegate void OnDisconnectedCallback(object oReceiver);

		/// <summary>
		/// Blocks until the handshake finishes, and must be called before any send or receiver call
		/// on this sender. The two peers must pass opposite bServer values, or both read first or
		/// both write first and wait forever.
		/// </summary>
		public static void AddConnection(Socket s, Object oSender, Object oReceiver, bool bServer)
		{
			// Turns keep-alive on with a 10000 ms idle time and a 1000 ms probe interval.
			SetKeepAlive(s, true, 10000, 1000);

			// The handshake below reads and writes through a NetworkStream with ordinary blocking
			// calls.
			s.Blocking = true;
			RemotingConnectionData rc = new RemotingConnectionData();
			RSACryptoServiceProvider rpKeyExchange = new RSACryptoServiceProvider(1024);
			NetworkStream nStream = new NetworkStream(s);

			if(bServer == true)//server waits first
			{
				BinaryFormatter binary = new BinaryFormatter();
				binary.Binder = new CAllowedTypesBinder();
				String sPublicKey = (String)binary.Deserialize(nStream);
				// On the server the generated key pair is replaced by the client's public key, so
				// the server only encrypts.
				rpKeyExchange.FromXmlString(sPublicKey);
			}
			else // client sends first
			{
				BinaryFormatter f = new BinaryFormatter();
				f.Serialize(nStream, rpKeyExchange.ToXmlString(false));
			}
			// The server sends the encrypted key and then the IV; the client reads them in that
			// same order.
			if(bServer)//generate client's symmetric key
			{
				RC2CryptoServiceProvider rc2 = new RC2CryptoServiceProvider();
				rc2.KeySize = 128;
				rc2.GenerateKey(); //key generation requires some time
				rc2.GenerateIV();
				rc.m_Key = rc2.Key;
				rc.m_IV = rc2.IV;
				// false selects PKCS#1 v1.5 padding rather than OAEP, and both sides must agree on
				// this.
				byte[] EncryptedKey = rpKeyExchange.Encrypt(rc2.Key, false);

				BinaryFormatter f = new BinaryFormatter();
				f.Serialize(nStream, EncryptedKey);
				f.Serialize(nStream, rc.m_IV);
			}
			else
			{
				BinaryFormatter f = new BinaryFormatter();
				f.Binder = new CAllowedTypesBinder();
				byte[] EncryptedKey = (byte[])f.Deserialize(nStream);
				byte[] DecryptedKey = rpKeyExchange.Decrypt(EncryptedKey, false);
				rc.m_Key = DecryptedKey;
				rc.m_IV = (byte[])f.Deserialize(nStream);
			}

			// oSender must be an ObjectTag, such as a proxy from CProxyFactory, or this cast
			// throws.
			ObjectTag ot = (ObjectTag)oSender;
			lock(rc.m_Receivers)
			{
				rc.m_Receivers.Add(oReceiver);
			}
			rc.m_oSender = oSender;
			rc.m_s = s;
			// From here SendMethod and the receiver methods can see the connection.
			ot.m_Tag = rc;

			// The rest of the traffic on this socket runs through the asynchronous callbacks.
			s.Blocking = false;
			BeginReceiveMethod(s, rc);
		}

		/// <summary>
		/// Shuts down sending, then always closes the socket and clears m_Tag, so later calls on
		/// this sender do nothing. Every exception is swallowed. Monitor locks are reentrant, so
		/// this also works when called from Disconnect while it holds lock(ot).
		/// </summary>
		public static void RemoveConnection(object oSender)
		{
			if(oSender == null)
				return;

			try
			{
				ObjectTag ot = (ObjectTag)oSender;
				lock(ot)
				{
					if(ot.m_Tag != null)
					{
						try
						{
							ot.m_Tag.m_s.Shutdown(SocketShutdown.Send);
						}
						finally
						{
							ot.m_Tag.m_s.Close();
							ot.m_Tag = null;
						}
					}
				}
			}
			catch (System.Exception)
			{
			}
		}

		/// <summary>
		/// Inserts at the front, so this receiver wins over earlier ones that have a method of the
		/// same name. It does nothing once the connection is gone.
		/// </summary>
		public static void AddReceiver(Object oSender, Object oReceiver)
		{
			ObjectTag ot = (ObjectTag)oSender;
			lock(ot)
			{
				if(ot.m_Tag != null)
				{
					lock(ot.m_Tag.m_Receivers)
					{
						ot.m_Tag.m_Receivers.Insert(0, oReceiver);
					}
				}
			}
		}

		public static void RemoveReceiver(Object oSender, Object oReceiver)
		{
			ObjectTag ot = (ObjectTag)oSender;
			lock(ot)
			{
				if(ot.m_Tag != null)
				{
					lock(ot.m_Tag.m_Receivers)
					{
						ot.m_Tag.m_Receivers.Remove(oReceiver);
					}
				}
			}
		}

		/// <summary>
		/// The new receiver takes the front position instead of the old one's former place.
		/// </summary>
		public static void SwapReceiver(Object oSender, Object oOldReceiver, Object oNewReceiver)
		{
			ObjectTag ot = (ObjectTag)oSender;
			lock(ot)
			{
				if(ot.m_Tag != null)
				{
					lock(ot.m_Tag.m_Receivers)
					{
						ot.m_Tag.m_Receivers.Remove(oOldReceiver);
						ot.m_Tag.m_Receivers.Insert(0, oNewReceiver);
					}
				}
			}
		}

		/// <summary>
		/// Returns 0 for a null or removed connection.
		/// </summary>
		public static ulong GetTotalBytesReceived(object Connection)
		{
			if(Connection == null)
				return 0;
			ObjectTag ot = (ObjectTag)Connection;
			lock(ot)
			{
				if (ot.m_Tag != null)
				{
					return ot.m_Tag.TotalBytesReceived;
				}
				else
				{
					return 0;
				}
			}
		}

		/// <summary>
		/// Counts as graceful. The receiver's Disconnected method runs while lock(ot) is held.
		/// </summary>
		public static void Disconnect(object Connection)
		{
			if(Connection == null)
				return;

			ObjectTag ot = (ObjectTag)Connection;
			lock(ot)
			{
				if(ot.m_Tag != null)
				{
					DisconnectInternal(ot.m_Tag, true);
				}
			}
		}

		/// <summary>
		/// The object is serialized, then deflated, then RC2-encrypted into memory. Finish must
		/// come before FlushFinalBlock so the last compressed bytes are encrypted before the final
		/// padded block. Position is reset, but callers use GetBuffer bounded by Length.
		/// </summary>
		private static MemoryStream EnCrypt(Object o, byte[] Key, byte[] IV, int iKeySize)
		{
			RC2CryptoServiceProvider rc2CSP = new RC2CryptoServiceProvider();
			rc2CSP.KeySize = iKeySize;
			rc2CSP.Key = Key;
			rc2CSP.IV = IV;
			ICryptoTransform c = rc2CSP.CreateEncryptor();
			MemoryStream m = new MemoryStream();
			CryptoStream c1 = new CryptoStream(m, c, CryptoStreamMode.Write);
			DeflaterOutputStream c2 = new DeflaterOutputStream(c1);
			BinaryFormatter f = new BinaryFormatter();
			f.Serialize(c2, o);
			c2.Finish();
			c1.FlushFinalBlock();
			m.Position = 0;
			return m;
		}

		/// <summary>
		/// Undoes EnCrypt in reverse order; stream must hold exactly one command body.
		/// </summary>
		private static Object DeCrypt(Stream stream, byte[] Key, byte[] IV, int iKeySize)
		{
			RC2CryptoServiceProvider rc2CSP = new RC2CryptoServiceProvider();
			rc2CSP.KeySize = iKeySize;
			rc2CSP.Key = Key;
			rc2CSP.IV = IV;
			ICryptoTransform c = rc2CSP.CreateDecryptor();
			CryptoStream c1 = new CryptoStream(stream, c, CryptoStreamMode.Read);
			InflaterInputStream c2 = new InflaterInputStream(c1);
			BinaryFormatter f = new BinaryFormatter();
			return f.Deserialize(c2);
		}

		/// <summary>
		/// Generated proxy methods call this with the argument array, the proxy itself and the
		/// interface method name. It returns without error when there is no connection.
		/// </summary>
		public static void SendMethod(Object[] args, Object o, String sMethodName)
		{
			ObjectTag ot = (ObjectTag)o;
			RemotingConnectionData rc;
			lock(ot)
			{
				if(ot.m_Tag == null)
					return;
				rc = ot.m_Tag;
			}
			Socket s = rc.m_s;

			try
			{
				CCommandData command = new CCommandData();
				command.m_Arguments = args;
				command.m_sMethodName = sMethodName;
				MemoryStream s2 = new MemoryStream();
				BinaryFormatter f = new BinaryFormatter();
				MemoryStream m = EnCrypt(command, rc.m_Key, rc.m_IV, 128);
				CCommandDescription cd = new CCommandDescription(0, System.Convert.ToInt32(m.Length));
				// The frame is a header of BinaryLen bytes followed by the body. Length bounds the
				// copy, because GetBuffer may be longer.
				f.Serialize(s2, cd);	
				s2.Write(m.GetBuffer(), 0, (int)m.Length);
				// Checking and setting m_bSending together with enqueueing keeps one send chain at
				// a time, so frames never interleave on the socket.
				lock(rc)
				{
					if(!rc.m_bSending)
					{
						rc.m_bSending = true;
						SendCommand(rc, s2);
					}
					else
					{
						rc.m_CommandQueue.Enqueue(s2);
					}
				}
			}
			catch(SocketException e)
			{
				HandleSocketError(e, rc);
			}
			catch(ObjectDisposedException)
			{
			}
		}

		/// <summary>
		/// Sends at most BufSize bytes per BeginSend. For example, a 10000-byte frame goes out as
		/// 4096, 4096 and 1808 bytes through OnDataSent. It must run under lock(rc).
		/// </summary>
		private static void SendCommand(RemotingConnectionData rc, MemoryStream Stream)
		{
			rc.m_CurrentlySendingStream = Stream;
			rc.m_CurrentlySentBytes = 0;

			rc.m_s.BeginSend(rc.m_CurrentlySendingStream.GetBuffer(), rc.m_CurrentlySentBytes, Math.Min(System.Convert.ToInt32(rc.m_CurrentlySendingStream.Length) - rc.m_CurrentlySentBytes, CReceiveCommandData.BufSize), 0, new System.AsyncCallback(OnDataSent), rc);
		}

		private static void OnDataSent(System.IAsyncResult ar)
		{
			RemotingConnectionData rc = (RemotingConnectionData)ar.AsyncState;
			try
			{
				Int32 iBytesSent = rc.m_s.EndSend(ar);
				// A zero-byte send is taken as the peer closing and disconnects gracefully.
				if(iBytesSent == 0)//graceful disconnect by server
				{
					Tracing.Broker.Write(new Tracing.Entry("Disconnecting because iBytesSent == 0 in OnDataSent", Tracing.Severity.Verbose_1));
					DisconnectInternal(rc, true);
					return;
				}
				rc.m_CurrentlySentBytes += iBytesSent;
				if(System.Convert.ToInt32(rc.m_CurrentlySendingStream.Length) == rc.m_CurrentlySentBytes)
				{
					OnCommandSent(rc);
				}
				else
				{
					rc.m_s.BeginSend(rc.m_CurrentlySendingStream.GetBuffer(), rc.m_CurrentlySentBytes, Math.Min(System.Convert.ToInt32(rc.m_CurrentlySendingStream.Length) - rc.m_CurrentlySentBytes, CReceiveCommandData.BufSize), 0, new System.AsyncCallback(OnDataSent), rc);
				}
			}
			catch(SocketException e)
			{
				HandleSocketError(e, rc);
			}
			catch(ObjectDisposedException)
			{
			}
			catch(System.Exception e)
			{
				if(ReportRemotingError != null)
				{
					ReportRemotingError(e);
				}
				DisconnectInternal(rc);
			}
		}
		
		/// <summary>
		/// Hands the next queued frame to a new chain, or clears m_bSending. This happens under the
		/// same lock SendMethod uses, so a queued frame is never left without a chain.
		/// </summary>
		private static void OnCommandSent(RemotingConnectionData rc)
		{
			lock(rc)
			{
				if(rc.m_CommandQueue.Count != 0)
				{
					MemoryStream cd = (MemoryStream)rc.m_CommandQueue.Dequeue();
					SendCommand(rc, cd);
				}
				else
				{
					rc.m_bSending = false;
				}
			}
		}
		
		/// <summary>
		/// Starts the loop by asking for exactly BinaryLen header bytes. It relies on m_Buf being
		/// at least that large.
		/// </summary>
		private static void BeginReceiveMethod(Socket s, RemotingConnectionData rc)
		{
			try
			{
				CReceiveCommandData ccd = new CReceiveCommandData();
				rc.m_CurrentCommandData = ccd;
				s.BeginReceive(ccd.m_Buf, 0, CCommandDescription.BinaryLen, 0, new System.AsyncCallback(OnCommandDescriptionReceived), rc);
			}
			catch(SocketException e)
			{
				HandleSocketError(e, rc);
			}
			catch(ObjectDisposedException)
			{
			}
		}

		/// <summary>
		/// Picks the first receiver whose type has a public method with this name.
		/// Type.GetMethod(string) throws AmbiguousMatchException when the name is overloaded. The
		/// call runs outside the lock, so the invoked method can change the receiver list.
		/// Exceptions from the target arrive wrapped in TargetInvocationException, which the
		/// callers catch.
		/// </summary>
		private static void CallReceiverMethod(RemotingConnectionData rc, String sMethodName, object[] Arguments)
		{
			object oTarget = null;
			MethodInfo m = null;
			lock(rc.m_Receivers)
			{
				foreach(object o in rc.m_Receivers)
				{
					oTarget = o;
					m = oTarget.GetType().GetMethod(sMethodName);
					if(m != null)
					{
						break;
					}
				}
			}
			m.Invoke(oTarget, Arguments);
		}

		private static void DisconnectInternal(RemotingConnectionData rc)
		{
			DisconnectInternal(rc, false);
		}

		/// <summary>
		/// bGraceful is true for a peer close or an explicit Disconnect, and false for errors.
		/// RemoveConnection still runs if the Disconnected callback throws.
		/// </summary>
		private static void DisconnectInternal(RemotingConnectionData rc, bool bGraceful)
		{
			try
			{
				CallReceiverMethod(rc, "Disconnected", new object[] { rc.m_oSender, bGraceful });
			}
			catch(System.Exception e)
			{
				if(ReportRemotingError != null)
				{
					ReportRemotingError(e);
				}
			}
			RemoveConnection(rc.m_oSender);
		}

		private static void OnCommandDescriptionReceived(System.IAsyncResult ar)
		{
			RemotingConnectionData rc = (RemotingConnectionData)ar.AsyncState;
			Socket s = rc.m_s;
			try
			{
				CReceiveCommandData ccd = rc.m_CurrentCommandData;
				Int32 iBytesReceived = s.EndReceive(ar);
				if(iBytesReceived == 0)
				{
					Tracing.Broker.Write(new Tracing.Entry("Disconnecting because iBytesReceived == 0 in OnCommandDescriptionReceived", Tracing.Severity.Verbose_1));
					DisconnectInternal(rc, true);
					return;
				}
	
				rc.TotalBytesReceived += (ulong)iBytesReceived;
				ccd.m_iBytesReceived += iBytesReceived;
				// A header can arrive in pieces; each retry asks only for the remaining bytes at
				// offset m_iBytesReceived.
				if(ccd.m_iBytesReceived != CCommandDescription.BinaryLen)
				{
					s.BeginReceive(ccd.m_Buf, ccd.m_iBytesReceived, CCommandDescription.BinaryLen - ccd.m_iBytesReceived, 0, new System.AsyncCallback(OnCommandDescriptionReceived), rc);
					return;
				}
	
				CCommandDescription cd = CCommandDescription.Deserialze(ccd.m_Buf);
				ccd.m_iCommandSize = cd.CommandSize;
				// The body is read into m_Buf from offset 0, in chunks. For example, CommandSize
				// 6000 first requests 4096 bytes.
				Int32 iStreamLen = Math.Min(cd.CommandSize, CReceiveCommandData.BufSize);
				s.BeginReceive(ccd.m_Buf, 0, iStreamLen, 0, new System.AsyncCallback(OnCommandReceived), rc);
			}
			catch(SocketException e)
			{
				HandleSocketError(e, rc);
			}
			catch(ObjectDisposedException)
			{
			}
			catch(System.Exception e)
			{
				if(ReportRemotingError != null)
				{
					ReportRemotingError(e);
				}
				DisconnectInternal(rc);
			}
		}

		private static void OnCommandReceived(System.IAsyncResult ar)
		{
			RemotingConnectionData rc = (RemotingConnectionData)ar.AsyncState;
			Socket s = rc.m_s;
			try
			{
				CReceiveCommandData ccd = rc.m_CurrentCommandData;
				Int32 iBytesReceived = s.EndReceive(ar);
				if(iBytesReceived == 0)
				{
					Tracing.Broker.Write(new Tracing.Entry("Disconnecting because iBytesReceived == 0 in OnCommandReceived", Tracing.Severity.Verbose_1));
					DisconnectInternal(rc, true);
					return;
				}
				rc.TotalBytesReceived += (ulong)iBytesReceived;
			
				// Each chunk is appended to m_Data until its position reaches the announced body
				// size.
				ccd.m_Data.Write(ccd.m_Buf, 0, iBytesReceived);
				if(ccd.m_Data.Position == System.Convert.ToUInt32(ccd.m_iCommandSize))
				{
					ccd.m_Data.Position = 0;
					CCommandData c = (CCommandData)DeCrypt(ccd.m_Data, rc.m_Key, rc.m_IV, 128);
					// Resets the reused receive state. m_iBytesReceived must return to 0 because
					// the next header count builds on it.
					ccd.m_iBytesReceived = 0;
					ccd.m_iCommandSize = 0;
					ccd.m_Data.SetLength(0);
					// The next command is received only after this one is handled, so calls arrive in order.
					CallReceiverMethod(rc, c.m_sMethodName, c.m_Arguments);

					s.BeginReceive(ccd.m_Buf, 0, CCommandDescription.BinaryLen, 0, new System.AsyncCallback(OnCommandDescriptionReceived), rc);
				}
				else
				{
					// Continuing the 6000-byte example: after 4096 bytes this requests min(1904,
					// 4096) = 1904.
					Int32 iStreamLen = Math.Min(ccd.m_iCommandSize - Convert.ToInt32(ccd.m_Data.Position), CReceiveCommandData.BufSize);
					s.BeginReceive(ccd.m_Buf, 0, iStreamLen, 0, new System.AsyncCallback(OnCommandReceived), rc);
				}
			}
			catch(SocketException e)
			{
				HandleSocketError(e, rc);
			}
			catch(ObjectDisposedException)
			{
			}
			catch(System.Exception e)
			{
				if(ReportRemotingError != null)
				{
					ReportRemotingError(e);
				}
				DisconnectInternal(rc);
			}
		}

		/// <summary>
		/// Socket errors always count as non-graceful disconnects.
		/// </summary>
		private static void HandleSocketError(SocketException e, RemotingConnectionData rc)
		{
			if(ReportRemotingError != null)
			{
				ReportRemotingError(e);
			}
			DisconnectInternal(rc);
		}

		private static void SetKeepAlive(Socket s, bool on, uint time, uint interval)
		{
			uint dummy = 0;
			// Builds three 4-byte unsigned values: the on flag, the idle time and the probe
			// interval, in milliseconds. This is the layout IOControlCode.KeepAliveValues takes.
			byte[] inOptionValues = new byte[System.Runtime.InteropServices.Marshal.SizeOf(dummy) * 3];
			BitConverter.GetBytes((uint)(on ? 1 : 0)).CopyTo(inOptionValues, 0);
			BitConverter.GetBytes(time).CopyTo(inOptionValues, System.Runtime.InteropServices.Marshal.SizeOf(dummy));
			BitConverter.GetBytes(interval).CopyTo(inOptionValues, System.Runtime.InteropServices.Marshal.SizeOf(dummy) * 2);

			s.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);
		}
    }
}
