/*
 * Code-behind for a XAML window whose OK button only closes it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using IxnoLia.UI.Presentation.Controls;

namespace IxnoLia.Pages.Payment.Controls
{
	/// <summary>
	/// Interaction logic for SecurityCodeDetailWIndow.xaml
	/// </summary>
	public partial class SecurityCodeDetailWindow 
	{
		/// <summary>
		/// The suppressed warning concerns the InitializeComponent call in the constructor.
		/// </summary>
		[SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
		public SecurityCodeDetailWindow()
		{
			InitializeComponent();
		}

		private void buttonOk_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
