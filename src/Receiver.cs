/*
 * Listens for UDP broadcasts of an ASCII GUID and, when the GUID changes, fetches an image over
 * TCP from the broadcasting host and shows it on every monitor. Start records the calling thread's
 * dispatcher and starts a background task that polls the socket, and all window work is posted
 * back to that dispatcher. An empty GUID closes the windows, and guid_ holds the last GUID handled
 * so repeats are ignored. Stop cancels and waits for the task, then closes the windows.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.Windows.Media.Imaging;
using System.Windows;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace EmergencyNotification
{
	public class Receiver
	{
		private enum Mode
		{
			Idle,
			Running
		}

		private static List<NotificationWindow> listWindow_ = new List<NotificationWindow>();
		private CancellationTokenSource tokenSource_ = null;
		private Task task_ = null;
		private Mode mode_ = Mode.Idle;
		private Dispatcher dispatcher_ = null;

		Mode CurrentMode
		{
			get
			{
				return mode_;
			}
		}

		public bool IsRunning
		{
			get
			{
				return mode_ == Mode.Running;
			}
		}

		Guid guid_ = Guid.Empty;

		public Receiver()
		{

		}


		public int Start(int port)
		{
			// Windows are created on this dispatcher, so Start must be called on the UI thread
			// that should own them.
			dispatcher_ = Dispatcher.CurrentDispatcher;
			return StartReceiver(port);

		}
		public int Stop()
		{
			return StopReceiver();
		}

		private void InvokeOnUI(Action method)
		{
			dispatcher_.BeginInvoke(DispatcherPriority.Normal, method);
		}

		private static void CloseAllWindow()
		{
			foreach (NotificationWindow w in listWindow_)
			{
				w.Close();
			}

			listWindow_.Clear();
		}
		private static void ShowImageWindow(byte[] data)
		{
			CloseAllWindow();

			var MonitorsList = MonitorUtil.GetMonitors();

			foreach (var monitor in MonitorsList)
			{
				NotificationWindow window = new NotificationWindow();
				window.Top = monitor.monitorRect.top;
				window.Left = monitor.monitorRect.left;
				// Each window covers its monitor's full area: for example, left 1920 and right
				// 3840 give a width of 1920.
				window.Width = monitor.monitorRect.right - monitor.monitorRect.left;
				window.Height = monitor.monitorRect.bottom - monitor.monitorRect.top;

				using (var s = new MemoryStream(data))
				{
					var image = new BitmapImage();
					image.BeginInit();
					// OnLoad decodes the whole image during EndInit, so the stream can be disposed
					// right after.
					image.CacheOption = BitmapCacheOption.OnLoad;
					image.StreamSource = s;
					image.EndInit();

					window.image.Source = image;
					window.Show();
				}

				listWindow_.Add(window);
			}
		}
		private void Close()
		{
			InvokeOnUI(() => {
				CloseAllWindow();
			});
		}
		private void Show(byte[] data)
		{
			InvokeOnUI(() => {
				ShowImageWindow(data);
			});
		}
		private int StopReceiver()
		{
			if (tokenSource_ != null)
			{
				try
				{
					tokenSource_.Cancel();

					// The task checks for cancellation every 250 ms, so the wait is short unless a
					// transfer is in progress; AggregateException arises if the task was canceled
					// before it ran.
					task_.Wait();                    
				}
				catch (AggregateException)
				{
				}
				finally
				{
					tokenSource_.Dispose();
				}

				tokenSource_ = null;
				task_ = null;
				guid_ = Guid.Empty;

				InvokeOnUI(() => {
					CloseAllWindow();
				});

				return 0;
			}
			else
			{
				return -1;
			}
		}
		private void OnReceiveMsg(IPEndPoint remoteEP, int port, byte[] data)
		{
			try
			{             
                string str = Encoding.ASCII.GetString(data);
                Guid guid = new Guid(str);

                // Only a change of GUID triggers work, and guid_ is updated only after the close
                // or a successful download, so a failed download is retried on the next broadcast.
                if (!guid.Equals(guid_))
				{
					if (guid == Guid.Empty)
					{
						Close();
					}
					else
					{
						if (ReceiveImage(remoteEP.Address, port, guid) != 0)
						{
							return;
						}
					}

					guid_ = guid;
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine(e);
			}
		}
		private int ReceiveImage(IPAddress address, int port, Guid guid)
		{
			try
			{
				var EP = new IPEndPoint(address, port);

				var c = new TcpClient();
				c.Connect(EP);

				var stream = c.GetStream();
				stream.ReadTimeout = 30000;
				stream.WriteTimeout = 30000;

				// The GUID text is 36 characters, which is exactly what the sender reads before it
				// replies.
				var data = Encoding.ASCII.GetBytes(guid.ToString() + "\n");
				stream.Write(data, 0, data.Length);

				byte[] bytes = new byte[4];
				stream.Read(bytes, 0, 4);
				// The reply starts with a 4-byte length in this machine's byte order, matching the
				// sender's BitConverter.GetBytes.
				var fileSize = BitConverter.ToInt32(bytes, 0);
				var buffer = new byte[fileSize];

				int readSize = 0;

				do
				{
					var readLength = stream.Read(buffer, readSize, fileSize-readSize);
					if (readLength == 0)
					{
						break;
					}

					readSize += readLength;

				} while ((fileSize-readSize) != 0);
               
				// A short read, where the connection closed early, returns -1 without showing
				// anything.
				if (fileSize == readSize)
				{
					Show(buffer);
					return 0;
				}

			}
			catch(Exception e)
			{
				Trace.WriteLine(e);
			}

			return -1;
		}

		private bool CheckPort(int port)
		{
			var result = true;
			var client = new UdpClient();

			try
			{
				var EP = new IPEndPoint(IPAddress.Any, port);

				client.ExclusiveAddressUse = false;
				client.Client.Bind(EP);

				client.Close();
			}
			catch(Exception)
			{
				result = false;
			}

			return result;
		}


		/// <summary>
		/// Returns -1 if already started, -2 if the UDP port cannot be bound, and 0 on success.
		/// </summary>
		private int StartReceiver(int port)
		{
			if (task_ != null)
			{
				return -1;
			}

			if (CheckPort(port) == false)
			{
				return -2;
			}

			var tokenSource = new CancellationTokenSource();
			var ct = tokenSource.Token;

			mode_ = Mode.Running;

			var t = Task.Factory.StartNew(() =>
			{
				UdpClient client = new UdpClient();

				try
				{
					bool requireCheckCancel = true;
				
					var EP = new IPEndPoint(IPAddress.Any, port);

					client.ExclusiveAddressUse = false;
					client.Client.Bind(EP);

					while(requireCheckCancel)
					{
						IPEndPoint remoteEP = null;

						// Available is polled instead of blocking in Receive, so the cancellation
						// check below runs every 250 ms.
						if (client.Available != 0)
						{
							var data = client.Receive(ref remoteEP);
							OnReceiveMsg(remoteEP, port, data);
						}

						if (ct.IsCancellationRequested)
						{
							ct.ThrowIfCancellationRequested();
						}

						Thread.Sleep(250);
					}

				}
				catch (OperationCanceledException)
				{
				}
				catch (Exception e)
				{
					Trace.WriteLine(e);
				}
				finally
				{
					client.Close();
					// mode_ goes back to Idle whenever the loop ends, including after a socket
					// error, so IsRunning then reports false.
					mode_ = Mode.Idle;
				}

			}, tokenSource.Token);

			task_ = t;
			tokenSource_ = tokenSource;

			return 0;
		}
	}
}
