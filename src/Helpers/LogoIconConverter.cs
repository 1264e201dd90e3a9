/*
 * One-way WPF converter that turns the adapter view model into the logo image for its most urgent
 * notification.
 */
using CALVELIA.LanneNex.ViewModels;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace CALVELIA.LanneNex.Helpers
{
	class LogoIconConverter : IValueConverter
	{
		public ImageSource LogoIcon { get; set; }
		public ImageSource LogoNewMessageIcon { get; set; }
		public ImageSource LogoNewChatIcon { get; set; }
		public ImageSource LogoIsErrorIcon { get; set; }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value != null && value is CALVELIAAdapterViewModel)
			{
				var m = value as CALVELIAAdapterViewModel;
				// Checked in priority order: a fault beats a new chat, which beats a new message.
				// With no flag set, or with a value of another type, LogoIcon is returned.
				if (m.LogViewModel.IsFaultReceived) return LogoIsErrorIcon;
				else if (m.ChatViewModel.IsChatReceived) return LogoNewChatIcon;
				else if (m.LogViewModel.IsMessageReceived) return LogoNewMessageIcon;
			}
			return LogoIcon;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
