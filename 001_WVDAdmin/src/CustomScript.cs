using System;
using System.IO;

namespace WVDAdmin
{
    /// <summary>
    /// One entry of CustomScripts.json beside the exe. SpecialType picks how the script's
    /// argument is gathered (see MainWindow.8 and Mainwindow.9).
    /// </summary>
    public class CustomScript
    {
        private string _filePath;

        public string Name { get; set; }
        public string Description { get; set; }
        public string SpecialType { get; set; }

        /// <summary>
        /// A relative path is taken from the exe's folder, so the scripts do not depend on the
        /// working directory; an absolute path stays as it is.
        /// </summary>
        public string FilePath
        {
            get { return _filePath; }
            set { _filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, value ?? ""); }
        }
    }
}
