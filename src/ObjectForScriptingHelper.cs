/*
 * Exposes a COM-visible object that holds the main window and has one public method. The method
 * takes a PNG data URL string, strips its header, base64-decodes the rest and loads the bytes into
 * a BitmapImage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;

using ManageLegion.Source.App;

using Point = System.Windows.Point;

namespace ManageLegion.Source.Classes
{
    [ComVisibleAttribute(true)]
    [PermissionSetAttribute(SecurityAction.Demand, Name = "FullTrust")]
    public class ObjectForScriptingHelper
    {
        MainWindow mExternalWPF;

        public ObjectForScriptingHelper(MainWindow w)
        {
            this.mExternalWPF = w;
        }

        /// <summary>
        /// The header is removed by length alone (22 characters) without checking its text. Shorter
        /// input throws, and text that is not base64 makes FromBase64String throw.
        /// </summary>
        public void InvokeMeFromJavascript(string jsscript)
        {
            Byte[] imageBytes = Convert.FromBase64String(jsscript.Remove(0, "data:image/png;base64,".Length));
            BitmapImage ImageData = new BitmapImage();
            ImageData.BeginInit();
            ImageData.StreamSource = new MemoryStream(imageBytes);
            ImageData.EndInit();
        }
    }
}
