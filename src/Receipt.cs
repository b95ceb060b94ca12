/*
 * Mutable data holder for a product id, two version strings, a shortcut flag and a string list.
 */
using System;
using System.Collections.Generic;

namespace LostHopelessTD.Setup {
    public sealed class Receipt {
        public string ProductId;
        public string Version;
        public string NumericVersion;
        public bool DesktopShortcut;
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public List<string> Files = new List<string>();
    }
}
