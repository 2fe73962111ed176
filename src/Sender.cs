/*
 * Announces an image to receivers: one background task broadcasts the current GUID over UDP every
 * second, and another serves the image over TCP on the same port. SetImageData restarts the TCP
 * task with new data, and that task picks a new GUID once its listener is up. Passing null stops
 * the task and sets the GUID to empty, which receivers take as a request to close their windows.
 * The TCP task uses the port given to the last Start, so Start should come first.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Text;

namespace EmergencyNotification
{
	public class Sender
	{
		public class TaskErrorEventArgs : EventArgs
		{
			private int ErrorCode_;
			private string ErrorText_;

			public TaskErrorEventArgs(string text, int code)
			{
				ErrorText_ = text;
				ErrorCode_ = code;
			}
			public int ErrorCode
			{
				get
				{
					return ErrorCode_;
				}
			}

			public string ErrorText
			{
				get
				{
					return ErrorText_;
				}
			}
		}

		/// <summary>
		/// Raised on the image task's thread when its listener fails with a socket error, for
		/// example when the port is in use.
		/// </summary>
		public event EventHandler<TaskErrorEventArgs> TaskError;

		private Guid guid_ = Guid.Empty;

		private CancellationTokenSource tokenSource_ = null;
		private Task task_ = null;
		private CancellationTokenSource tokenSourceForTcp_ = null;
		private Task taskForTcp_ = null;      
		private int port_ = 0;

		public int SetImageData(byte[] fileData)
		{
			if (fileData != null)
			{
				StopImageSenderTask();
				StartImageSenderTask(fileData);
			}
			else
			{
				StopImageSenderTask();
				guid_ = Guid.Empty;
			}

			return 0;
		} 
		public int Start(int port)
		{
			if(tokenSource_ != null)
			{
				return -1;
			}

			StartUDPTask(port);

			return 0;
		}

		public int Stop()
		{
			if (tokenSource_ == null)
			{
				return -1;
			}

			StopUDPTask();

			return 0;
		}

		private void StartUDPTask(int port)
		{
			port_ = port;

			var tokenSource = new CancellationTokenSource();
			var ct = tokenSource.Token;

			var t = Task.Factory.StartNew(() =>
			{
				try
				{
					bool requireCheckCancel = true;

					while (requireCheckCancel)
					{
						// Binding a socket to each qualifying interface's IPv4 address in turn
						// sends the broadcast out on every network the host is on.
						foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
						{
							if (network.OperationalStatus != OperationalStatus.Up)
								continue;
							if (network.SupportsMulticast == false)
								continue;
							if (network.GetIPProperties().GetIPv4Properties() == null)
								continue;

							int iface_index = network.GetIPProperties().GetIPv4Properties().Index;
							if (NetworkInterface.LoopbackInterfaceIndex == iface_index)
								continue;

							foreach (UnicastIPAddressInformation ip in network.GetIPProperties().UnicastAddresses)
							{
								if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
								{
									UdpClient socket = new UdpClient(new IPEndPoint(ip.Address, 0));
									try
									{
										socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
										socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);

										IPEndPoint ep = new IPEndPoint(IPAddress.Broadcast, port);
										socket.EnableBroadcast = true;

										// The GUID is read fresh on each round, so a change made
										// by the image task reaches receivers within about a
										// second.
										string str = this.guid_.ToString();
										byte[] data = Encoding.ASCII.GetBytes(str);

										socket.Send(data, data.Length, ep);
									}
									catch (SocketException e)
									{
										Trace.WriteLine(e);
									}
									finally
									{
										socket.Close();
									}
								}
							}
						}

						// Cancellation is checked once per round, so Stop can wait up to about a
						// second.
						if (ct.IsCancellationRequested)
						{
							ct.ThrowIfCancellationRequested();
						}

						Thread.Sleep(1000);
					}
				}
				catch (OperationCanceledException)
				{

				}	
				catch (Exception e)                
				{
					Trace.WriteLine(e);
				}

			}, tokenSource.Token);

			task_ = t;
			tokenSource_ = tokenSource;
		}
		private void StopUDPTask()
		{
			try
			{
				tokenSource_.Cancel();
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
		}

		private void StopImageSenderTask()
		{
			if(tokenSourceForTcp_ == null)
			{
				return;
			}   
			
			try
			{
				tokenSourceForTcp_.Cancel();
				// Waits until the task notices cancellation, which it checks roughly every 100 ms
				// between clients and during the GUID read.
				taskForTcp_.Wait();
			}
			catch (AggregateException )
			{

			}
			finally
			{
				tokenSourceForTcp_.Dispose();
			}

			tokenSourceForTcp_ = null;
			taskForTcp_ = null;
		}

		public static bool CheckPort(int port)
		{
			var result = true;

			var serverSocket = new TcpListener(IPAddress.Any, port);
			try
			{
				serverSocket.Start();
				serverSocket.Stop();
			}
			catch (SocketException e)
			{
				Trace.WriteLine(e);
				result = false;
			}

			return result;
		}
		private void StartImageSenderTask(byte[] fileData)
		{
			var tokenSource = new CancellationTokenSource();
			var ct = tokenSource.Token;
			var port = port_;

			var t = Task.Factory.StartNew(() =>
			{
				var serverSocket = new TcpListener(IPAddress.Any, port);

				try
				{
					serverSocket.Start();
					// The GUID changes only after the listener has started, so a receiver that
					// sees it can already connect.
					guid_ = Guid.NewGuid();

					while (true)
					{
						if (serverSocket.Pending())
						{
							try
							{
								var guid = new Guid();
								var client = serverSocket.AcceptTcpClient();
								var stream = client.GetStream();
								stream.ReadTimeout = 30000;
								stream.WriteTimeout = 30000;

								bool requireCheckCancel = true;
								// A GUID in its default text form is 36 characters, and the
								// receiver's trailing newline is left unread.
								byte[] buf = new byte[36];
								int read = 0;
								int total = 0;
								var watch = Stopwatch.StartNew();
								do
								{
									// Poll also reports readable when the peer has closed, in
									// which case Read returns 0 and the client is dropped.
									if (stream.DataAvailable || client.Client.Poll(0, SelectMode.SelectRead))
									{
										read = stream.Read(buf, total, 36 - total);

										if (read == 0)
										{
											break;
										}

										total += read;

										if (total == 36)
										{
											try
											{
												string str = Encoding.ASCII.GetString(buf);
												// Only the format is checked, so any well-formed
												// GUID receives the current data.
												guid = new Guid(str);
												break;
											}
											catch (Exception e)
											{
												Trace.WriteLine(e);
												// Clearing read keeps the data from being sent after
												// a malformed GUID.
												read = 0;
												break;
											}
										}
									}
									else if (watch.ElapsedMilliseconds > stream.ReadTimeout)
									{
										// Gives up on a client that sends fewer than 36 characters
										// within the 30-second read timeout.
										break;
									}
									else
									{
										Thread.Sleep(100);
									}
									
									if (ct.IsCancellationRequested)
									{
										ct.ThrowIfCancellationRequested();
									}
								} while (requireCheckCancel);

								if (read != 0 && total == 36)
								{
									int length = fileData.Length;
									// The length goes first, as 4 bytes in this machine's byte
									// order, which the receiver decodes with BitConverter.ToInt32.
									var len = BitConverter.GetBytes(length);
									stream.Write(len, 0, 4);
									stream.Write(fileData, 0, length);
								}
							}
							catch (OperationCanceledException e)
							{
								// Cancellation is passed outward so it ends the whole task instead
								// of being logged like a per-client error.
								throw e;
							}
							catch (Exception e)
							{
								Trace.WriteLine(e);
							}
						}
						else
						{
							Thread.Sleep(100);

							if (ct.IsCancellationRequested)
							{
								ct.ThrowIfCancellationRequested();
							}
						}
					}

				}
				catch (OperationCanceledException)
				{                 
					return;
				}
				catch (SocketException e)
				{
					Trace.WriteLine(e);
					// Socket errors outside the per-client handling, such as failing to start the
					// listener, end the task and are reported through TaskError.
					if (TaskError != null)
					{
						TaskError(this, new TaskErrorEventArgs(e.Message, e.ErrorCode));
					}

					return;
				}
				catch (Exception e)               
				{
					Trace.WriteLine(e);
				}
				finally
				{
					serverSocket.Stop();
					serverSocket = null;
				}


			}, tokenSource.Token);

			taskForTcp_ = t;
			tokenSourceForTcp_ = tokenSource;
		}
	}
}
