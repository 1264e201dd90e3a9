/*
 * Chooses the WPF data template for a chat message by its FromType.
 */
using CALVELIA.LanneNex.Models;
using System.Windows;
using System.Windows.Controls;

namespace CALVELIA.LanneNex.Helpers
{
	public class ChatMessageTemplateSelector : DataTemplateSelector
	{
		public DataTemplate InputMessageTemplate { get; set; }
		public DataTemplate OutputMessageTemplate { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			ContentPresenter presenter = container as ContentPresenter;
			// Reads the message from the ContentPresenter, not from item; anything else gets null,
			// leaving WPF's default. FromType 1 gets OutputMessageTemplate, any other value
			// InputMessageTemplate.
			if (presenter == null || presenter.Content == null || !(presenter.Content is ChatMessage))
				return null;

			if ((presenter.Content as ChatMessage).FromType == 1)
				return OutputMessageTemplate;
			return InputMessageTemplate;
		}
	}
}
