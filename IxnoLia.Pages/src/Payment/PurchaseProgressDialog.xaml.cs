/*
 * Displays purchase progress: the spinner starts once the window has loaded, the close control is
 * hidden, and callers push a percentage and status text through SetProgress.
 */
using System.Windows.Threading;
using IxnoLia.UI.Presentation.Controls;
using IxnoLia.UI.Source.Utils;

namespace IxnoLia.Pages.Payment
{
	/// <summary>
	/// Interaction logic for PurchaseProgressDialog.xaml
	/// </summary>
	public partial class PurchaseProgressDialog : AutonomyWindow
	{
		public PurchaseProgressDialog()
		{
			InitializeComponent();

			Loaded += PurchaseProgressDialog_Loaded;
			this.HideClose = true;
		}

		private void PurchaseProgressDialog_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			downloadingSpinnerControl.StartAnimation();
		}

		/// <summary>
		/// Writes directly to the controls, so it must be called on the window's dispatcher thread.
		/// </summary>
		public void SetProgress(int progressPercent, string progressText)
		{
			this.statusMessageTextBlock.Text = progressText;
			this.statusProgressBarMeter.Percent = progressPercent;
		}
	}
}
