/*
 * A loading page whose Progress and Text properties pass reads and writes straight through to its
 * progress bar and message label.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SyraVan
{

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Loading : MyContentPage
    {
        public Loading()
        {
            // Must run before either property is used, since the XAML it loads creates loadingBar
            // and lblMessage.
            InitializeComponent();
        }

        public double Progress { get { return this.loadingBar.Progress; } set { this.loadingBar.Progress = value; } }

        public string Text { get { return this.lblMessage.Text; } set { this.lblMessage.Text = value; } }


    }
}
