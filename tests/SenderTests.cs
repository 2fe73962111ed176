/*
 * Exercises a real Sender over sockets. A UdpClient on the sender's port reads broadcasts of ASCII
 * GUID text, where Guid.Empty means no image is offered. A TcpClient fetches the image by sending
 * the GUID and a newline, then reading a 4-byte length and that many bytes. Other tests check
 * CheckPort and the error event for a held port.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace EmergencyNotification
{
	// Runs only inside a private network namespace (tests/run): the Sender broadcasts on every up interface.
	public class SenderTests
	{
		/// <summary>
		/// Skips datagrams whose GUID fails wanted; Receive throws once the 5 s ReceiveTimeout
		/// passes, and the deadline stops an endless run of unwanted datagrams. A payload that is
		/// not GUID text makes the Guid constructor throw.
		/// </summary>
		private static Guid WaitForBroadcast(UdpClient udp, Func<Guid, bool> wanted, out IPEndPoint from)
		{
			var deadline = DateTime.Now.AddSeconds(5);
			while (true)
			{
				Assert.True(DateTime.Now < deadline, "no such broadcast in 5 s");
				from = null;
				var guid = new Guid(Encoding.ASCII.GetString(udp.Receive(ref from)));
				if (wanted(guid))
				{
					return guid;
				}
			}
		}

		// Does on the wire what Receiver.ReceiveImage does.
		private static byte[] Fetch(IPAddress address, int port, Guid guid)
		{
			using (var client = new TcpClient())
			{
				client.ReceiveTimeout = 45000;
				client.Connect(new IPEndPoint(address, port));
				var stream = client.GetStream();
				var request = Encoding.ASCII.GetBytes(guid.ToString() + "\n");
				stream.Write(request, 0, request.Length);

				var length = new byte[4];
				stream.ReadExactly(length, 0, 4);
				// BitConverter reads the length prefix in host byte order, which is little-endian
				// on x86.
				var data = new byte[BitConverter.ToInt32(length, 0)];
				stream.ReadExactly(data, 0, data.Length);
				return data;
			}
		}

		[Fact]
		public void BroadcastsItsGuidAndServesTheImage()
		{
			const int port = 47001;
			var image = Encoding.ASCII.GetBytes("not really a PNG, but bytes all the same");
			var sender = new Sender();

			using (var udp = new UdpClient(port))
			{
				udp.Client.ReceiveTimeout = 5000;
				IPEndPoint from;

				// This first Start returns 0, while a second Start on the running sender returns
				// -1, and so does a second Stop.
				Assert.Equal(0, sender.Start(port));
				WaitForBroadcast(udp, g => g == Guid.Empty, out from);

				Assert.Equal(0, sender.SetImageData(image));
				var guid = WaitForBroadcast(udp, g => g != Guid.Empty, out from);
				Assert.Equal(image, Fetch(from.Address, port, guid));

				// A client that stalls part way is dropped after the stream's 30 s timeout, and one that closes at once.
				using (var stalled = new TcpClient())
				using (var closed = new TcpClient())
				{
					stalled.Connect(from.Address, port);
					stalled.GetStream().Write(new byte[10], 0, 10);
					closed.Connect(from.Address, port);
					closed.Close();
					Assert.Equal(image, Fetch(from.Address, port, guid));
				}

				// A new image replaces the one served, without a clear between them.
				var second = Encoding.ASCII.GetBytes("a second image");
				sender.SetImageData(second);
				// Excluding the previous guid ensures that the broadcast checked is the one for
				// the second image, not a stale one.
				guid = WaitForBroadcast(udp, g => g != Guid.Empty && g != guid, out from);
				Assert.Equal(second, Fetch(from.Address, port, guid));

				sender.SetImageData(null);
				WaitForBroadcast(udp, g => g == Guid.Empty, out from);

				Assert.Equal(-1, sender.Start(port));
				Assert.Equal(0, sender.Stop());
				Assert.Equal(-1, sender.Stop());
			}
		}

		[Fact]
		public void CheckPortTellsWhetherTheTcpPortIsFree()
		{
			const int port = 47002;
			var holder = new TcpListener(IPAddress.Any, port);
			holder.Start();
			Assert.False(Sender.CheckPort(port));
			holder.Stop();
			Assert.True(Sender.CheckPort(port));
		}

		[Fact]
		public async Task TaskErrorCarriesTheSocketErrorWhenThePortIsHeld()
		{
			const int port = 47003;
			var holder = new TcpListener(IPAddress.Any, port);
			holder.Start();
			// Provoking the same failure directly gives the message and code that TaskError is
			// expected to carry.
			var expected = Assert.Throws<SocketException>(() => new TcpListener(IPAddress.Any, port).Start());

			var sender = new Sender();
			var raised = new TaskCompletionSource<Sender.TaskErrorEventArgs>();
			sender.TaskError += (s, e) => raised.TrySetResult(e);
			// Start's result is not checked here; the error is awaited only after SetImageData.
			sender.Start(port);
			sender.SetImageData(new byte[] { 1, 2, 3 });

			// WhenAny returns raised.Task only if the event fired within the 5 s delay.
			Assert.Same(raised.Task, await Task.WhenAny(raised.Task, Task.Delay(5000)));
			var error = await raised.Task;
			Assert.Equal(expected.Message, error.ErrorText);
			Assert.Equal(expected.ErrorCode, error.ErrorCode);

			sender.SetImageData(null);
			sender.Stop();
			holder.Stop();
		}
	}
}
