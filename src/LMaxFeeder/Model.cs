/*
 * Holds the process-wide shared state: the log and refresh callbacks MainWindow assigns, the live
 * configuration and the login settings.
 */
using System;
using LMaxFeeder.Models;

namespace LMaxFeeder
{
    public class Model
    {
        public static Action<string> LogInfo;
        public static Action<string> LogStrongInfo;
        public static Action UpdateView;
        public static ConfigModel Current { get; set; }
        public static LoginModel Login { get; set; }
    }
}
