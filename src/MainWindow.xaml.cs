/*
 * Drives a Sender and a Receiver from one WPF window, using the port typed in portBox for both,
 * and lets the user hand the Sender an image file's bytes or clear them. The fields senderRunning_
 * and imageSent_ mirror the Sender's state, so the button labels and whether imageButton is
 * enabled follow it. Stopping the sender clears a sent image first. TaskError may arrive off the
 * UI thread, so OnTaskError posts its message box through the Dispatcher.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace EmergencyNotification
{
	public partial class MainWindow : Window
	{
		private Sender sender_ = new Sender();
		private Receiver receiver_ = new Receiver();
		private bool senderRunning_ = false;
		private bool imageSent_ = false;

		public MainWindow()
		{
			InitializeComponent();
			sender_.TaskError += OnTaskError;
		}

		/// <summary>
		/// Returns the parsed port, or -1 after telling the user; ushort.TryParse rejects anything
		/// outside 0-65535, so "70000" and "abc" both give -1.
		/// </summary>
		private int GetPort()
		{
			ushort port;
			if (!ushort.TryParse(portBox.Text, out port))
			{
				MessageBox.Show(this, "Enter a port number (0-65535).");
				return -1;
			}

			return port;
		}

		private void ReceiverButton_Click(object sender, RoutedEventArgs e)
		{
			if (receiver_.IsRunning)
			{
				receiver_.Stop();
			}
			else
			{
				int port = GetPort();
				// Only a result of -2 gets a message; the label below reads IsRunning whatever
				// Start returned.
				if (port >= 0 && receiver_.Start(port) == -2)
				{
					MessageBox.Show(this, "The port " + port + " cannot be used.");
				}
			}

			receiverButton.Content = receiver_.IsRunning ? "Stop receiver" : "Start receiver";
		}

		private void SenderButton_Click(object sender, RoutedEventArgs e)
		{
			if (senderRunning_)
			{
				if (imageSent_)
				{
					// Clearing through SetImage resets imageSent_ and the image button's label
					// along with the Sender's data.
					SetImage(null);
				}
				sender_.Stop();
				senderRunning_ = false;
			}
			else
			{
				int port = GetPort();
				if (port < 0)
				{
					return;
				}
				if (Sender.CheckPort(port) == false)
				{
					MessageBox.Show(this, "The port " + port + " is in use.");
					return;
				}
				// Only a return of 0 counts as running; anything else leaves imageButton disabled.
				senderRunning_ = sender_.Start(port) == 0;
			}

			senderButton.Content = senderRunning_ ? "Stop sender" : "Start sender";
			imageButton.IsEnabled = senderRunning_;
		}

		private void ImageButton_Click(object sender, RoutedEventArgs e)
		{
			// With an image out, the button clears it instead of opening the dialog.
			if (imageSent_)
			{
				SetImage(null);
				return;
			}

			var dialog = new OpenFileDialog();
			dialog.Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*";
			if (dialog.ShowDialog(this) == true)
			{
				SetImage(File.ReadAllBytes(dialog.FileName));
			}
		}

		private void SetImage(byte[] data)
		{
			sender_.SetImageData(data);
			// A null array means clear.
			imageSent_ = data != null;
			imageButton.Content = imageSent_ ? "Clear" : "Send image...";
		}

		private void OnTaskError(object sender, Sender.TaskErrorEventArgs e)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				MessageBox.Show(this, e.ErrorText + " (" + e.ErrorCode + ")");
			}));
		}
	}
}
