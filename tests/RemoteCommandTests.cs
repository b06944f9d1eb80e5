/*
 * Exercises the socket command layer that carries interface calls between two peers: a proxy
 * created for an interface on one end sends each call, and the receiver object registered on the
 * other end gets it. Connect builds a loopback socket pair and registers each side with
 * CInvokeManager, pairing a proxy with a receiver. The tests check that calls and large arguments
 * arrive intact at the other end only, that a receiver can be swapped, that byte counters follow
 * the traffic, that a call no receiver can take ends the connection, that a truncated command
 * counts as a disconnect, and that the search server stub works across the connection.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using LocalSearch;
using RemoteCommandHelper;
using RemotingTypes;
using Xunit;

public class RemoteCommandTests
{
	public class Receiver : IClientSearch
	{
		/// <summary>
		/// Records each call's arguments and signals Called; Disconnected has the
		/// sender-and-graceful shape the tests rely on to learn that the connection ended.
		/// </summary>
		public readonly ArrayList Calls = ArrayList.Synchronized(new ArrayList());
		public readonly ManualResetEvent Called = new ManualResetEvent(false);
		public readonly ManualResetEvent Gone = new ManualResetEvent(false);

		public void ReportSearchStatistics(string sClientID, string sMasterDocumentID, SearchStatistics Statistics) { Add(Statistics); }
		public void ReportSearchStage(string sSearchID, string sMasterDocumentID, SearchStage Stage) { Add(new object[] { sSearchID, sMasterDocumentID, Stage }); }
		public void ReportDocumentFound(string sClientID, string sMasterDocumentID, FoundDocumentInformation Document) { Add(Document); }
		public void Disconnected(object Sender, bool bGraceful) { Gone.Set(); }

		void Add(object o) { Calls.Add(o); Called.Set(); }
	}

	/// <summary>
	/// Has no IClientSearch methods, so any search call arriving at it has nowhere to go; it only
	/// hears the disconnect.
	/// </summary>
	public class DisconnectOnly
	{
		public readonly ManualResetEvent Gone = new ManualResetEvent(false);
		public void Disconnected(object Sender, bool bGraceful) { Gone.Set(); }
	}

	/// <summary>
	/// Two connected proxies over loopback, the server end's receiver first.
	/// </summary>
	static object[] Connect(object ServerReceiver, object ClientReceiver, object ServerProxy = null, Type ClientCalls = null)
	{
		// Port 0 lets the system pick a free port; the listener is stopped once the one connection
		// is accepted.
		TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
		Listener.Start();
		Socket Client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		Client.Connect(Listener.LocalEndpoint);
		Socket Server = Listener.AcceptSocket();
		Listener.Stop();

		// A caller may pass its own server proxy, as when the search stub already holds it to
		// report back through.
		ServerProxy = ServerProxy ?? CProxyFactory.CreateProxy(new Type[] { typeof(IClientSearch) });
		// ClientCalls sets which interface the client proxy can call, IClientSearch by default.
		object ClientProxy = CProxyFactory.CreateProxy(new Type[] { ClientCalls ?? typeof(IClientSearch) });
		// Both ends register at the same time, the server end on a task, and that task is awaited
		// before the proxies are returned.
		Task ServerSide = Task.Run(() => CInvokeManager.AddConnection(Server, ServerProxy, ServerReceiver, true));
		CInvokeManager.AddConnection(Client, ClientProxy, ClientReceiver, false);
		ServerSide.Wait();
		return new object[] { ServerProxy, ClientProxy };
	}

	[Fact]
	public void CallsArriveAtTheOtherEndAndDisconnectReachesBoth()
	{
		Receiver ServerReceiver = new Receiver(), ClientReceiver = new Receiver();
		object[] Proxies = Connect(ServerReceiver, ClientReceiver);
		IClientSearch ToClient = (IClientSearch)Proxies[0];

		// An area 3..40 with context 0..52 and Quotation set, so every CommonArea field can be
		// checked after the trip.
		CommonArea[] Areas = { new CommonArea(3, 40, 0, 52) };
		Areas[0].Quotation = true;
		ToClient.ReportSearchStage("session", "master", SearchStage.Saturated);
		// Contents of 20000 characters checks that a large argument arrives whole.
		ToClient.ReportDocumentFound("session", "master", new FoundDocumentInformation(71, 64, 5,
			"session", "doc", "http://example/doc", SourceType.SearchEngine, new CommonArea[0], Areas, Areas, new string('x', 20000)));

		for (int i = 0; i < 100 && ClientReceiver.Calls.Count < 2; i++)
			Thread.Sleep(50);
		Assert.Equal(2, ClientReceiver.Calls.Count);
		// Calls go only from the server proxy to the client's receiver; the server receiver hears
		// nothing.
		Assert.Empty(ServerReceiver.Calls);
		Assert.Equal(new object[] { "session", "master", SearchStage.Saturated }, (object[])ClientReceiver.Calls[0]);
		FoundDocumentInformation Found = (FoundDocumentInformation)ClientReceiver.Calls[1];
		Assert.Equal(71, Found.FullPlagiarismRating);
		Assert.Equal("http://example/doc", Found.DescriptiveURI);
		Assert.Equal(20000, Found.Contents.Length);
		Assert.Equal(52, Found.MasterCommonAreas[0].ContextEndIndex);
		Assert.True(Found.FoundCommonAreas[0].Quotation);
		Assert.True(CInvokeManager.GetTotalBytesReceived(Proxies[1]) > 0);
		// Received bytes are counted per end: the client end has received data, the server end
		// none.
		Assert.Equal(0UL, CInvokeManager.GetTotalBytesReceived(Proxies[0]));

		// A swapped-in receiver gets the next call in place of the old one.
		Receiver Swapped = new Receiver();
		ulong Before = CInvokeManager.GetTotalBytesReceived(Proxies[1]);
		// After the swap the next call reaches Swapped, and ClientReceiver's count stays at 2.
		CInvokeManager.SwapReceiver(Proxies[1], ClientReceiver, Swapped);
		ToClient.ReportSearchStatistics("session", "master", new SearchStatistics(9, 4));
		Assert.True(Swapped.Called.WaitOne(5000));
		Assert.Equal(4, ((SearchStatistics)Swapped.Calls[0]).ProcessedResults);
		Assert.Equal(2, ClientReceiver.Calls.Count);
		Assert.True(CInvokeManager.GetTotalBytesReceived(Proxies[1]) > Before);

		// Disconnecting from one end reaches the receivers of both ends, including the swapped-in
		// one.
		CInvokeManager.Disconnect(Proxies[0]);
		Assert.True(ServerReceiver.Gone.WaitOne(5000));
		Assert.True(Swapped.Gone.WaitOne(5000));
	}

	[Fact]
	public void CallWithNoReceiverForItIsReportedAndEndsTheConnection()
	{
		ArrayList Errors = ArrayList.Synchronized(new ArrayList());
		// ReportRemotingError is static, so it is reset in finally to keep later tests from
		// hearing these errors.
		CInvokeManager.ReportRemotingError = delegate(Exception e) { Errors.Add(e); };
		try
		{
			DisconnectOnly ServerReceiver = new DisconnectOnly(), ClientReceiver = new DisconnectOnly();
			object[] Proxies = Connect(ServerReceiver, ClientReceiver);

			((IClientSearch)Proxies[0]).ReportSearchStage("session", "master", SearchStage.Complete);

			Assert.True(ClientReceiver.Gone.WaitOne(5000));
			Assert.True(ServerReceiver.Gone.WaitOne(5000));
			Assert.NotEmpty(Errors);
			// After the failed call and the disconnect, the client end's received-byte count reads
			// 0.
			Assert.Equal(0UL, CInvokeManager.GetTotalBytesReceived(Proxies[1]));
		}
		finally
		{
			CInvokeManager.ReportRemotingError = null;
		}
	}

	[Fact]
	public void PeerClosingInTheMiddleOfACommandIsADisconnect()
	{
		DisconnectOnly ServerReceiver = new DisconnectOnly(), ClientReceiver = new DisconnectOnly();
		object[] Proxies = Connect(ServerReceiver, ClientReceiver);
		// The client end's raw socket, reached through the proxy's tag, so bytes can be sent
		// around the proxy.
		Socket Client = ((ObjectTag)Proxies[1]).m_Tag.m_s;

		// A header that announces 100 bytes, 10 of them, then the client sends no more.
		MemoryStream Header = new MemoryStream();
		// Only 10 of the announced 100 body bytes follow, and shutting down the send side makes
		// the server end reach end-of-stream in the middle of the command.
		new BinaryFormatter().Serialize(Header, new CCommandDescription(0, 100));
		Client.Send(Header.ToArray());
		Client.Send(new byte[10]);
		Client.Shutdown(SocketShutdown.Send);

		Assert.True(ServerReceiver.Gone.WaitOne(5000));
	}

	[Fact]
	public void SearchServerHearsItsClientDisconnect()
	{
		ArrayList Errors = ArrayList.Synchronized(new ArrayList());
		CInvokeManager.ReportRemotingError = delegate(Exception e) { Errors.Add(e); };
		try
		{
			object ServerProxy = CProxyFactory.CreateProxy(new Type[] { typeof(IClientSearch) });
			// The stub reports back through ServerProxy, which Connect then binds to the server
			// socket with the stub as its receiver.
			LocalServerStub Server = new LocalServerStub(ServerProxy, new string[] { LocalSearchTests.IndexA }, new string[] { "A" });
			Receiver Client = new Receiver();
			// The client proxy implements IServerSearch, so the client drives the stub across the
			// socket.
			object[] Proxies = Connect(Server, Client, ServerProxy, typeof(IServerSearch));

			((IServerSearch)Proxies[1]).InitiateSession("session", new MasterDocument[] { new MasterDocument("m1", LocalSearchTests.Copied) }, LocalSearchTests.Options(), null);
			// Stage reports are recorded as object arrays whose third item is the stage, so
			// Complete is found by looking at index 2.
			Func<bool> Complete = () => Array.Exists(Client.Calls.ToArray(), c => c is object[] && SearchStage.Complete.Equals(((object[])c)[2]));
			for (int i = 0; i < 1200 && !Complete(); i++)
				Thread.Sleep(50);
			Assert.True(Complete());
			Assert.True(CInvokeManager.GetTotalBytesReceived(Proxies[0]) > 0);

			CInvokeManager.Disconnect(Proxies[1]);
			Assert.True(Client.Gone.WaitOne(5000));
			// After the client disconnects, the server end's count drops to 0, polled for up to 5
			// seconds, and no remoting error is raised.
			for (int i = 0; i < 100 && CInvokeManager.GetTotalBytesReceived(Proxies[0]) > 0; i++)
				Thread.Sleep(50);
			Assert.Equal(0UL, CInvokeManager.GetTotalBytesReceived(Proxies[0]));
			Assert.Empty(Errors);
		}
		finally
		{
			CInvokeManager.ReportRemotingError = null;
		}
	}
}
