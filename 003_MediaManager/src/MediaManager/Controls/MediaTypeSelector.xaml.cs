/*
 * Keeps a group of music, photo and video toggle buttons in step with the application controller's
 * CurrentMediaType through the SelectedMediaType dependency property. A button click sets the
 * property, and the two-way binding passes the new value to the controller. A change coming from
 * the controller reaches the property-changed callback, which checks the matching button. The
 * binding is only created when the running application implements IMMAppController; otherwise the
 * control works on its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;

using PVControlPointManagedLibrary;

namespace MediaManager.Controls
{
	/// <summary>
	/// Interaction logic for MediaTypeSelector.xaml
	/// </summary>
	public partial class MediaTypeSelector : UserControl
	{
		private MMAppController _appController = null;
		private bool _cleaningUp = false;

		public MediaTypeSelector()
		{
			InitializeComponent();

			// Default selection is music
			musicButton.IsChecked = true;

			// Bind to the controller's current media type (do not need to set back).
			if (System.Windows.Application.Current is IMMAppController)
			{
				_appController = (System.Windows.Application.Current as IMMAppController).Controller;
				Binding binding = new Binding("CurrentMediaType");
				binding.Source = _appController;
				binding.Mode = BindingMode.TwoWay;
				// TwoWay mode lets button clicks written to SelectedMediaType flow into the
				// controller as well as receive its changes.
				SetBinding(SelectedMediaTypeProperty, binding);
			}
		}

		public void Cleanup()
		{
			_cleaningUp = true;
			// Unbinding is not a good idea because it trashes priority settings.

			_cleaningUp = false;
		}

		#region Dependency Properties

		/// <summary>
		/// The MUSIC default matches the button checked in the constructor; the callback runs only
		/// on an actual value change.
		/// </summary>
		public static readonly DependencyProperty SelectedMediaTypeProperty =
			DependencyProperty.Register("SelectedMediaType",
										typeof(MEDIA_ITEM_M_TYPE),
										typeof(MediaTypeSelector),
										new PropertyMetadata(MEDIA_ITEM_M_TYPE.MUSIC,
											new PropertyChangedCallback(OnSelectedMediaTypeChanged)));

		public MEDIA_ITEM_M_TYPE SelectedMediaType
		{
			get { return (MEDIA_ITEM_M_TYPE)GetValue(SelectedMediaTypeProperty); }
			set { SetValue(SelectedMediaTypeProperty, value); }
		}

		/// <summary>
		/// Static WPF callback that forwards to the instance handler, ignoring senders of any other
		/// type.
		/// </summary>
		private static void OnSelectedMediaTypeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			MediaTypeSelector selector = sender as MediaTypeSelector;
			if (selector != null)
				selector.OnSelectedMediaTypeChanged(e);
		}

		private void OnSelectedMediaTypeChanged(DependencyPropertyChangedEventArgs e)
		{
			// No button is touched while _cleaningUp is set.
			if (_cleaningUp)
				return;

			MEDIA_ITEM_M_TYPE mediaType = (MEDIA_ITEM_M_TYPE)e.NewValue;

			// Any value other than these three leaves the buttons as they are.
			switch (mediaType)
			{
				case MEDIA_ITEM_M_TYPE.MUSIC:
					musicButton.IsChecked = true;
					break;
				case MEDIA_ITEM_M_TYPE.PHOTO:
					photoButton.IsChecked = true;
					break;
				case MEDIA_ITEM_M_TYPE.VIDEO:
					videoButton.IsChecked = true;
					break;
			}
		}

		#endregion

		#region Event handlers

		/// <summary>
		/// Shared click handler that tells the buttons apart by reference. For example, clicking
		/// photoButton sets PHOTO, the callback checks photoButton, and the binding writes PHOTO to
		/// the controller.
		/// </summary>
		private void mediaTypeButton_Click(object sender, RoutedEventArgs e)
		{
			if (sender == musicButton)
			{
				SelectedMediaType = MEDIA_ITEM_M_TYPE.MUSIC;
			}
			else if (sender == photoButton)
			{
				SelectedMediaType = MEDIA_ITEM_M_TYPE.PHOTO;
			}
			else if (sender == videoButton)
			{
				SelectedMediaType = MEDIA_ITEM_M_TYPE.VIDEO;
			}
		}

		#endregion
	}
}
