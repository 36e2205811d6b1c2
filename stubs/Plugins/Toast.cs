// Stand-in for Plugin.Toast (not served by the registry): the toast's text is written on the
// console that shows the phone stand-in's screen.
using System;
using Plugin.Toast.Abstractions;

namespace Plugin.Toast.Abstractions
{
    public enum ToastLength
    {
        Short,
        Long
    }
}

namespace Plugin.Toast
{
    public static class CrossToastPopUp
    {
        public static ToastPopUp Current { get; } = new ToastPopUp();
    }

    public class ToastPopUp
    {
        public void ShowToastMessage(string message, ToastLength length = ToastLength.Short)
        {
            Console.WriteLine("TOAST: " + message);
        }
    }
}
