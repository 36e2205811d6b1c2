/*
 * A popup that collects text under a title and passes it to Result subscribers when its button is
 * pressed. The page is its own binding context, so the Text and AlertTitle change notifications
 * reach the XAML.
 */
using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Forms.Xaml;

namespace SyraVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupEntry
    {
        public delegate void ResultHandler(string result);
        public event ResultHandler Result;

        string text;
        public string Text
        {
            set
            {
                text = value;
                this.OnPropertyChanged("Text");
            }
            get => text;
        }
        string title;
        public string AlertTitle
        {
            set
            {
                title = value;
                this.OnPropertyChanged("AlertTitle");
            }
            get => title;
        }

        public PopupEntry()
        {
            InitializeComponent();

            BindingContext = this;
        }
        async void Button_Clicked(object sender, EventArgs e)
        {
            // Result fires only after the pop completes.
            await PopupNavigation.Instance.PopAsync();
            OnResult(new EventArgs());
        }

        protected virtual void OnResult(EventArgs e)
        {
            // Empty text raises no event, but a null Text is not equal to "" and is still passed
            // on.
            if (Text != "")
            {
                Result?.Invoke(Text);
            }
        }
    }
}
