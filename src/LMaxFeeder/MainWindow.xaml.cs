/*
 * Runs the feed session for the main window. Start opens ten log pipe servers and a
 * DorvevikReceiver with the saved login, and the receiver reports back through the
 * IDorvevikEventReceiver methods. QuotesList rebuilds the symbol collections and an id map.
 * QuoteReceived writes prices into the mapped working symbols, and updateView copies them into
 * VisibleSymbols on the dispatcher, roughly once per 100 ms. Text sent to Model.LogInfo or
 * LogStrongInfo is shown newest first and appended to a timestamped file, while pipe requests go
 * to receiver.AddLog. Stop shuts the pipes, writers and receiver and zeros the prices.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;
using LMaxFeeder.Models;
using System.ComponentModel;
using Telvovo.IO;
using PrisaNex;
using System.IO;
using System.Diagnostics;

namespace LMaxFeeder
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IDorvevikEventReceiver
    {

        public MainWindow()
        {
            InitializeComponent();
        }

        void makeTitle()
        {
            // Only Major and Minor appear, so a change in build or revision leaves the title the
            // same.
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            this.Title = $"PrisaNex v{v.Major}.{v.Minor}";
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The static delegates let code that holds only Model log or refresh through this
            // window. Model.Current is created before DataContext is set, so bindings see the live
            // instance.
            Model.LogInfo=LogInfo;
            Model.LogStrongInfo = LogStrongInfo;
            Model.UpdateView = updateView;
            Model.Current = new ConfigModel();
            Model.Login = LoginModel.Load();
            this.DataContext = Model.Current;
            makeTitle();
        }
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // This is set before Stop so that every action already queued through SafeInvoke is
            // skipped while the window closes.
            Model.Current.Closing=true;
            Stop();
        }

        /// <summary>
        /// Maps an instrument id to its working SymbolModel. It is locked because QuoteReceived
        /// reads it directly, not through SafeInvoke, while Start and QuotesList rebuild it.
        /// </summary>
        readonly Dictionary<int, SymbolModel> idToSymbol = new Dictionary<int, SymbolModel>();
        List<PipeMessageServer> logServers = new List<PipeMessageServer>();
        DorvevikReceiver receiver;

        public void Start(bool forceCloseAll)
        {
            // The login is saved even when a session is already running and the call returns
            // early.
            Model.Login.Save();

            if (Model.Current.Started)
                return;

            // Started is set before the receiver starts, so a second Start click returns at the
            // check above.
            Model.Current.Started = true;
            Model.Current.WorkingSymbols.Clear();
            Model.Current.VisibleSymbols.Clear();
            lock (idToSymbol) { idToSymbol.Clear(); }

            ClearLog();
            // Ten servers, named with the suffixes 0 to 9, all hand their requests to
            // RequestHandler.
            for (int i = 0; i < 10; i++)
                logServers.Add(new PipeMessageServer("newagefeeder_log" + i, RequestHandler, null, true));

            receiver = new DorvevikReceiver();
            receiver.SetTimeouts(10);
            receiver.Start(this,
                LoginModel.Decode(Model.Login.Login),
                LoginModel.Decode(Model.Login.Password),
                Model.Login.Ip,
                Model.Login.Port, forceCloseAll);
        }

        /// <summary>
        /// Each request is read as one length-prefixed UTF-8 string. An empty or short request
        /// reads as "" and is ignored. The reply is always the single byte 1, even when AddLog
        /// throws, because that exception is swallowed.
        /// </summary>
        void RequestHandler(MessageServer source, object param, byte[] request, List<byte> response)
        {
            v_decoder d = new v_decoder(request);
            string s = d.readString();
            if (!string.IsNullOrEmpty(s) && this.receiver!=null)
            {
                try
                {
                    receiver.AddLog(s);
                } catch { }
            }
            response.Add(1);
        }

        public void Stop()
        {
            Model.Login.Save();

            if (!Model.Current.Started)
                return;

            Model.Current.Started = false;
            receiver.SetStopEvent();

            foreach (var server in logServers)
                server.Stop();
            logServers.Clear();

            // Writers are closed but the collections are kept, so the last symbols stay listed and
            // show zero prices.
            foreach (var ws in Model.Current.WorkingSymbols)
                ws.Writer.Close();
            receiver.Stop();

            InvalidateWorkingSymbols();

            updateView();
        }

        /// <summary>
        /// Zeroing the working prices marks each symbol stale until a new quote is written to it.
        /// </summary>
        public void InvalidateWorkingSymbols()
        {
            //make stale
            foreach (var ws in Model.Current.WorkingSymbols)
            {
                ws.Bid = 0;
                ws.Ask = 0;
            }
        }

        private void buLogin_Click(object sender, RoutedEventArgs e)
        {
            var d = new LoginOptionsDialog();
            d.Owner = this;
            d.ShowDialog();
            makeTitle();
        }

        private void buStart_Click(object sender, RoutedEventArgs e)
        {
            Start(false);
        }

        /// <summary>
        /// This is the same as Start, except that forceCloseAll is passed to the receiver as true.
        /// </summary>
        private void buCloseAll_Click(object sender, RoutedEventArgs e)
        {
            Start(true);
        }

        private void buStop_Click(object sender, RoutedEventArgs e)
        {
            Stop();
        }

        /// <summary>
        /// Queues the action on the window's dispatcher and returns at once. The Closing check runs
        /// when the action executes, not when it is queued.
        /// </summary>
        public void SafeInvoke(Action action)
        {
            this.Dispatcher.BeginInvoke((Action)(() => {
                if (Model.Current.Closing)
                    return;
                action.Invoke();
            }));
        }

        DateTime lastViewUpdate;
        void updateView()
        {
            // The time is stamped before the work is queued, so updateViewTimeout measures from
            // the request and not from when the dispatcher ran it.
            lastViewUpdate = DateTime.UtcNow;
          SafeInvoke(() =>
          {
              Model.Current.State = receiver.state;
              Model.Current.PingMs = receiver.ping;
              //copy
              for (int i = 0; i < Model.Current.WorkingSymbols.Count; i++)
              {
                  // VisibleSymbols is indexed in step with WorkingSymbols. This relies on
                  // QuotesList having built both lists with the same symbols in the same order.
                  decimal bid = 0;
                  decimal ask = 0;
                  // Outside a started and connected session, each working symbol is reset to 0/0
                  // and its visible copy shows zeros.
                  if (Model.Current.Started && receiver.state == DorvevikReceiverState.Connected)
                      Model.Current.WorkingSymbols[i].SyncRead(out bid, out ask);
                  else
                      Model.Current.WorkingSymbols[i].SyncWrite(0, 0);
                  Model.Current.VisibleSymbols[i].Bid = bid;
                  Model.Current.VisibleSymbols[i].Ask = ask;
              }
          });
        }

        private void updateViewTimeout()
        {
            // This throttles refreshes. With the last refresh at t=0, events at 30 and 60 ms do
            // nothing and an event at 120 ms refreshes. A quote followed by no later event stays
            // unshown until the next trigger.
            if ((DateTime.UtcNow - lastViewUpdate).TotalMilliseconds > 100)
                updateView();
        }

        void IDorvevikEventReceiver.QuoteStop()
        {
            // Posted through SafeInvoke so that Stop runs on the dispatcher, and is skipped once
            // the window is closing.
            SafeInvoke(() => { Stop(); });
        }

        void IDorvevikEventReceiver.QuoteReceived(int instrumentId, decimal bid, decimal ask)
        {
            lock (idToSymbol)
            {
                // Quotes for ids that are not in the current list are dropped.
                if (idToSymbol.ContainsKey(instrumentId))
                    idToSymbol[instrumentId].SyncWrite(bid, ask);
            }
            updateViewTimeout();
        }

        void IDorvevikEventReceiver.StateChanged(DorvevikReceiverState state)
        {
            updateViewTimeout();
        }

        void IDorvevikEventReceiver.QuotesList(List<SymbolModel> symbols)
        {
            SafeInvoke(() =>
            {
                // A new list, as after a reconnect, replaces the previous writers.
                foreach (var ws in Model.Current.WorkingSymbols)
                    ws.Writer.Close();
                Model.Current.WorkingSymbols.Clear();
                Model.Current.VisibleSymbols.Clear();
                lock (idToSymbol) { idToSymbol.Clear(); }
                foreach (var s in symbols)
                {
                    // Each symbol gets two separate instances: the working one receives quotes and
                    // owns the writer, and the visible one only receives copies for display.
                    Model.Current.WorkingSymbols.Add(new SymbolModel(true, s.Name, s.Id));
                    Model.Current.VisibleSymbols.Add(new SymbolModel(true, s.Name, s.Id));
                }
                foreach (var ws in Model.Current.WorkingSymbols)
                {
                    ws.Writer = new QuoteWriter(ws.Name);
                    // A repeated Id overwrites the earlier entry, so quotes for that Id reach only
                    // the last symbol that has it.
                    lock (idToSymbol) { idToSymbol[ws.Id] = ws; }
                }


                InvalidateWorkingSymbols();

                updateView();
            });
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            ClearLog();
        }

        string getLogFolder()
        {
            string logFolder = Assembly.GetExecutingAssembly().Location;
            logFolder = Path.GetDirectoryName(logFolder);
            logFolder = Path.Combine(logFolder, ".logs");
            // A failure to create the folder is ignored, and later appends in LogMessage then fail
            // silently.
            try { Directory.CreateDirectory(logFolder); } catch { }
            return logFolder;
        }

        string logPath;
        public void ClearLog()
        {
            logPath = getLogFolder();
            // The name uses local time with underscores in place of colons, which Windows file
            // names do not allow, so each ClearLog starts a new file and earlier files stay in the
            // folder.
            logPath = Path.Combine(logPath, DateTime.Now.ToString("yyyy.MM.ddTHH_mm_ss") + ".log");
            rich.Text = "";
            Model.Current.ErrorsCount = 0;
        }

        private void LogMessage(LogLevel level, string message)
        {
            Run r = new Run(message);
            // Tag keeps the UTC time the line was shown, while the visible text carries local
            // time.
            r.Tag = DateTime.UtcNow;
            r.Foreground = Brushes.Black;
            if (level == LogLevel.Error)
            {
                r.Foreground = Brushes.Red;
                Model.Current.ErrorsCount++;
            } else
            if (level == LogLevel.StrongInfo)
            {
                r.Foreground = Brushes.Blue;
            }

            //remove old
            try
            {
                // The newest lines sit at the front, so removing LastInline drops the oldest. The
                // view holds at most 200 lines before the insert and 201 after it.
                while (rich.Inlines.Count > 200)
                {
                    rich.Inlines.Remove(rich.Inlines.LastInline);
                }
            } catch { }

            if (rich.Inlines.Count == 0)
                rich.Inlines.Add(r);
            else
                rich.Inlines.InsertBefore(rich.Inlines.FirstInline, r);
            // The same timestamped text, ending in CRLF, goes to the file. Write errors are
            // swallowed so that logging never stops the UI.
            try { File.AppendAllText(logPath, message); } catch { }

        }

        void LogMessageBeginInvoke(LogLevel level, string message)
        {
            // The timestamp uses local time and is taken on the calling thread, before the
            // dispatcher delay.
            var richMsg = DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss") + "> " + message + "\r\n";
            SafeInvoke(() => { LogMessage(level, richMsg); });
        }

        public void LogInfo(string message)
        {
            LogMessageBeginInvoke(LogLevel.Info, message);
        }

        public void LogStrongInfo(string message)
        {
            LogMessageBeginInvoke(LogLevel.StrongInfo, message);
        }


        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            // Creates the log folder if it is missing, then has the shell open it.
            Process.Start(getLogFolder());
        }
    }
}
