/*
 * Notification window that only loads its XAML; it has no code-behind logic.
 */
using System.Windows;

namespace EmergencyNotification
{
	public partial class NotificationWindow : Window
	{
		public NotificationWindow()
		{
			InitializeComponent();
		}
	}
}
