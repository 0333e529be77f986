/*
 * Runs file processing from a WPF window, either once on a file picked in a dialog or repeatedly
 * on a DispatcherTimer cycle that looks up the next file itself. Each run builds a fresh Soubor
 * context from the four folder boxes and a fresh CancellationTokenSource. It also creates a
 * Progress<Status> that turns reports into coloured lines in the Log1 rich text box. STOP cancels
 * the token and stops the timer, while finish lets the current run end and keeps the cycle from
 * rescheduling. At startup the window asks for the MDB password if isolated storage lacks it and
 * stores it encrypted.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Baml2006;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace co_zpracování
{
    /// <summary>
    /// One log line plus the colour name used to paint it; Progress&lt;Status&gt; callbacks hand
    /// both to the coloured AppendLine.
    /// </summary>
    public class Status
    {
        public string message { get; set; }
        public String color { get; set; }
        public Status(String text, String color) { this.message = text; this.color = color; }
    }

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilt at the start of every run; the finally blocks read its AdrTemp and AdrSouboru
        /// once the run is over.
        /// </summary>
        public Soubor s1 { get; set; }
        /// <summary>
        /// Set by the finish button so that TimerClick does not restart the timer after the current
        /// run; cleared in TimerClick's finally and when a cycle starts.
        /// </summary>
        bool dokoncit;
        /// <summary>
        /// Null until the first run and disposed after each one; stopButton_Click wraps Cancel in a
        /// catch-all try.
        /// </summary>
        private CancellationTokenSource zastavit;
        /// <summary>
        /// Created on the UI thread at each run, so Progress&lt;T&gt; posts every report back to
        /// that thread, where AppendLine may touch Log1.
        /// </summary>
        private Progress<Status> Status;

        private DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// Run counter that is only written to the log, starting at 0.
        /// </summary>
        private int interval = 0; 
        /// <summary>
        /// When true, TimerClick's finally resets the buttons itself; STOP and finish set it, and
        /// starting a cycle clears it.
        /// </summary>
        bool aktualizacePrvku;

        /// <summary>
        /// Disables stop and finish until a run starts, wires the tick handler and prompts once for
        /// the MDB password.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            stopButton.IsEnabled = false;
            finishButton.IsEnabled = false;
            dokoncit = false;
            aktualizacePrvku = false;
            // With Interval zero the first tick follows Start at once; TimerClick then switches to
            // five minutes.
            timer.Tick += new EventHandler(TimerClick);
            //interval 'timer' je nastaven v TimerClick na 0 hodin 5 minut 0 sekund
            timer.Interval = TimeSpan.Zero;
            //ověřuje se, zda existuje soubor 'MDB'
            if (!IsolatedStorage.ExistujeSoubor("MDB"))
            {
                try
                {
                    HesloMDB okno = new HesloMDB();
                    // ShowDialog returns a nullable bool; only a confirmed dialog writes the file,
                    // so after a cancel the prompt appears again on the next launch.
                    if ((bool)okno.ShowDialog())
                    {
                        IsolatedStorage.ZapisSoubor("MDB", Krypt.Kryptuj(okno.Heslo));
                    };
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Nepodařilo se vytvořit zašifrovaný soubor s heslem pro DB kontaktů: {Environment.NewLine}{ex.Message}");
                }
            }
        }
        /// <summary>
        /// One cycle run: it stops the timer, lets HledejSoubor pick a file, awaits processing, and
        /// then restarts the timer unless finish was pressed.
        /// </summary>
        private async void TimerClick(object sender, EventArgs e)
        {
            // Zero is used only to make a tick come immediately, at the first start or after a run
            // that found a file.
            if (timer.Interval == TimeSpan.Zero){
                //nastaví se pětiminutový interval.
                timer.Interval = new TimeSpan(0, 5, 0);
            }
            
            //vytvarí se novy kontext zpracování 
            //zjisti cesty ke 4 souborům pro zacatek prace se souboremy
            s1 = new Soubor(TextBox_Zdroj.Text, TextBox_Zpracovani.Text, TextBox_Zpracovane.Text, TextBox_Nezpracovane.Text);
            // A new source is needed each run because the previous one was disposed in finally.
            zastavit = new CancellationTokenSource();

            // While the cycle runs, only stop and finish stay active and the parallel count is
            // locked.
            TextBox_PocetAsync.IsReadOnly = true;
            startButton.IsEnabled = false;
            stopButton.IsEnabled = true;
            CycleButton.IsEnabled = false;
            finishButton.IsEnabled = true;

            //pro synchronizaci istancovani promenne aplikace z vnitrniho zpracovani
            Status = new Progress<Status>(stat => AppendLine(Log1, stat.message, stat.color));
            // Read on the UI thread before the await, so processing receives plain strings rather
            // than controls.
            string id = TextBox_Id.Text;
            string psw = passwordBox.Password;
            int pocetAsync;
            // An empty box, zero, pasted text that is not a number or a value beyond int range
            // falls back to five parallel jobs.
            if (!int.TryParse(TextBox_PocetAsync.Text, out pocetAsync) || pocetAsync == 0)
            {
                pocetAsync = 5;
            }
            try
            {
                //Zastaví se timer, aby mezitím nedošlo k druhému pokusu o zpracování.
                timer.Stop();
                s1.AdrSouboru = s1.HledejSoubor();

                // Called directly rather than through Task.Run as in startButton_Click, so its
                // part before the first await runs on the UI thread.
                Task task = Zpracovani.ZpracujSoubor(zastavit.Token, Status, s1, id, psw, pocetAsync);
                //metoda WhenAll počká na dokončení zpracování.
                await Task.WhenAll(task);
                // dokoncit is read after the await, so a finish press during the run takes effect
                // here.
                if (!dokoncit)
                {
                    //Nestihne se to dokončit v intervalu; timer se spustí znovu po dokončení.
                    timer.Start();
                }                
            }
            catch (OperationCanceledException)
            {
            }
            catch (System.IO.FileNotFoundException)
            {
                AppendLine(Log1, $"Nebyl nalezen žádný soubor ke zpracování {DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")}.", "black");
                //Nestihne se to dokončit v intervalu; timer se spustí znovu po dokončení.
                if (!dokoncit) timer.Start();
            }
            catch (Exception ex)
            {
                // Only a non-empty path is passed with the exception to NedokončenoChyba, which
                // reports through Status.
                if (s1.AdrSouboru != "") s1.NedokončenoChyba(s1.AdrSouboru, Status, ex);
                //Nestihne se to dokončit v intervalu; timer se spustí znovu po dokončení.
                if (!dokoncit) timer.Start();
            }
            finally
            {                             
                
                //zruší se pomocny tempdir
                if (System.IO.Directory.Exists(s1.AdrTemp)) System.IO.Directory.Delete(s1.AdrTemp, true);
                //Zrusi se 'zastavit', ktery je spojen s tlačítkem STOP.
                zastavit.Dispose();
                //pokud byl soubor nalezen, další pokus proběhne hned
                if (s1.AdrSouboru != "") timer.Interval = TimeSpan.Zero;
                // Resetting dokoncit lets the next cycle, or a start press, begin with finish
                // unset.
                TextBox_PocetAsync.IsReadOnly = false;
                dokoncit = false;
                //provedou se jen tehdy, když to nikdo nestihne dřív v tlačítku STOP.
                //te v onom tlacitku by se jinak vse provedlo dvakrat.
                if (aktualizacePrvku)
                {
                    // Reached only after STOP or finish during this cycle; otherwise the buttons
                    // stay in cycle mode for the next tick.
                    startButton.IsEnabled = true;
                    stopButton.IsEnabled = false;
                    finishButton.IsEnabled = false;
                    CycleButton.IsEnabled = true;

                }
                // Logs before incrementing, so the first run logs 0.
                AppendLine(Log1, $"Interval timeru: {interval}", "orange");
                interval++;
            }    
            
            
        }

        /// <summary>
        /// Puts a CRLF before the value unless the box is empty, so no blank first line appears.
        /// </summary>
        public static void AppendLine(TextBox source, String value)
        {
            if (source.Text.Length == 0)
                source.Text = value;
            else
            {
                source.AppendText("\r\n" + value);
                source.ScrollToEnd();
            }
        }
        /// <summary>
        /// Reads the whole document text only to test for emptiness, then separates lines with a
        /// carriage return.
        /// </summary>
        public static void AppendLine(RichTextBox source, String value)
        {
            var textrange = new TextRange(source.Document.ContentStart, source.Document.ContentEnd);
            String text = textrange.Text;
            if (text.Length == 0)
                source.AppendText(value);
            else
            {
                source.AppendText("\r" + value);
                source.ScrollToEnd();
            }
        }
        /// <summary>
        /// Inserts the text as a new range at the document end and colours only that range, so
        /// earlier lines keep their colours.
        /// </summary>
        public static void AppendLine(RichTextBox source, String text, String color)
        {
            var textrange = new TextRange(source.Document.ContentStart, source.Document.ContentEnd);
            String texts = textrange.Text;
            if (texts.Length == 0)
            {
                BrushConverter converter = new BrushConverter();
                var tr = new TextRange(source.Document.ContentEnd, source.Document.ContentEnd);
                tr.Text = text;
                // An unknown colour name makes ConvertFromString throw FormatException; the text
                // is already inserted and keeps the default colour.
                try
                {
                    //barva fontu je dána názvem, např. black, red nebo orange.
                    tr.ApplyPropertyValue(TextElement.ForegroundProperty, converter.ConvertFromString(color));
                }
                catch (FormatException) { }
            }
            else
            {
                BrushConverter converter = new BrushConverter();
                var tr = new TextRange(source.Document.ContentEnd, source.Document.ContentEnd);
                tr.Text = "\r" + text;
                try
                {
                    // ScrollToEnd is inside the try, so an invalid colour name also skips
                    // scrolling.
                    tr.ApplyPropertyValue(TextElement.ForegroundProperty, converter.ConvertFromString(color));
                    source.ScrollToEnd();
                }
                catch (FormatException) { }
            }
        }

        /// <summary>
        /// Stops a waiting timer, restores the idle buttons and cancels the running job;
        /// aktualizacePrvku makes TimerClick's finally do the button reset for a run in progress.
        /// </summary>
        private void stopButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // TimerClick stops the timer while a run executes, so during a run this branch is
                // skipped and TimerClick's finally handles the buttons.
                if (timer.IsEnabled)
                {
                    // Zero interval makes the next cycle start tick at once.
                    timer.Interval = TimeSpan.Zero;
                    timer.Stop();
                    stopButton.IsEnabled = false;
                    finishButton.IsEnabled = false;
                    startButton.IsEnabled = true;
                    CycleButton.IsEnabled = true;
                }
                aktualizacePrvku = true;
                zastavit.Cancel();
            }
            catch (Exception) { }            
        }

        /// <summary>
        /// Single run on a chosen file; unlike TimerClick it leaves finish disabled and always
        /// restores the idle buttons in finally.
        /// </summary>
        private async void startButton_Click(object sender, RoutedEventArgs e)
        {    
            //vytvarí se novy kontext zpracování 
            //zjisti cesty ke 4 souborům pro zacatek prace se souboremy
            s1 = new Soubor(TextBox_Zdroj.Text, TextBox_Zpracovani.Text, TextBox_Zpracovane.Text, TextBox_Nezpracovane.Text);
            zastavit = new CancellationTokenSource();
            //cancellationtokensource.dispose i v final bloku

            startButton.IsEnabled = false;
            stopButton.IsEnabled = true;
            CycleButton.IsEnabled = false;
            TextBox_PocetAsync.IsReadOnly = true;

            //pro synchronizaci istancovani promenne aplikace z vnitrniho zpracovani
            Status = new Progress<Status>(stat => AppendLine(Log1, stat.message, stat.color));
            string id = TextBox_Id.Text;
            string psw = passwordBox.Password;
            int pocetAsync;
            if (!int.TryParse(TextBox_PocetAsync.Text, out pocetAsync) || pocetAsync == 0) {
                pocetAsync = 5;
            }
            try
            {
                Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
                ofd.Title = "Vyber slo soubor";
                ofd.Filter = "Slo soubory|*.slo|Slog soubory|*.slog|Slogcr soubory|*.slogcr";
                ofd.InitialDirectory = s1.AdrZdroj;       
                // Cancelling the dialog skips processing; finally still disposes the token and
                // resets the buttons.
                if ((bool)ofd.ShowDialog())
                {
                    //uloží se cesta k vybranému souboru
                    s1.AdrSouboru = ofd.FileName;
                    // Task.Run moves the call off the UI thread; Status still reports on the UI
                    // thread because it was created there.
                    await Task.Run(() => Zpracovani.ZpracujSoubor(zastavit.Token, Status,s1 ,id, psw, pocetAsync));

                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (System.IO.FileNotFoundException)
            {
                AppendLine(Log1, $"Nebyl nalezen žádný soubor ke zpracování {DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")}.", "black");
            }
            catch (Exception ex)
            {
                s1.NedokončenoChyba(s1.AdrSouboru, Status, ex);
            }
            finally
            {
                //zruší se pomocny tempdir
                if (System.IO.Directory.Exists(s1.AdrTemp)) System.IO.Directory.Delete(s1.AdrTemp, true);
                //Zrusi se 'zastavit', ktery je spojen s tlačítkem STOP.
                zastavit.Dispose();
                TextBox_PocetAsync.IsReadOnly = false;
                stopButton.IsEnabled = false;
                startButton.IsEnabled = true;
                CycleButton.IsEnabled = true;
            }
        }

        private void TextBox_Zpracovani_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void Log_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void TextBox_PocetAsync_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            CheckIfNumber(e);
        }

        /// <summary>
        /// Rejects typed text that does not parse as int, so letters and a lone '-' are blocked
        /// while digits pass.
        /// </summary>
        private void CheckIfNumber(TextCompositionEventArgs e)
        {
            int Number;
            if (!int.TryParse(e.Text, out Number))
            {
                e.Handled = true;
            }
        }

        private void TextBox_PocetAsync_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space does not raise PreviewTextInput in a TextBox, so it is blocked here instead.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Replaces the stored MDB password with a newly entered one; a cancelled dialog keeps the
        /// old file.
        /// </summary>
        private void NastavitHesloMDB()
        {
            try
            {
                HesloMDB okno = new HesloMDB();
                if ((bool)okno.ShowDialog())
                {
                    IsolatedStorage.ZapisSoubor("MDB", Krypt.Kryptuj(okno.Heslo));
                };
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Chyba: {Environment.NewLine}{ex.Message}");
            }
        } 

        /// <summary>
        /// Creates the MDB file if missing and then shows the decrypted stored value; cancelling
        /// creation throws, so the catch reports it.
        /// </summary>
        private void test_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!IsolatedStorage.ExistujeSoubor("MDB"))
                {
                    HesloMDB okno = new HesloMDB();
                    if ((bool)okno.ShowDialog())
                    {
                        IsolatedStorage.ZapisSoubor("MDB", Krypt.Kryptuj(okno.Heslo));
                    }
                    else throw new System.IO.FileNotFoundException("Soubor s heslem 'MDB' nebyl nalezen.");
                }else
                {
                    MessageBox.Show("Soubor již existuje.");
                }
                MessageBox.Show(Krypt.Dekryptuj(IsolatedStorage.CtiSoubor("MDB")));
            }
            catch (Exception ex) {
                MessageBox.Show($"Chyba: {Environment.NewLine}{ex.Message}");
            }
        }

        /// <summary>
        /// Starts the cycle, and with the zero Interval the first TimerClick follows at once;
        /// clearing both flags lets TimerClick restart the timer and leave the button reset to
        /// STOP.
        /// </summary>
        private void CycleButton_Click(object sender, RoutedEventArgs e)
        {
            if(!timer.IsEnabled)
            {
                timer.Start();
                dokoncit = false;
                aktualizacePrvku = false;
                CycleButton.IsEnabled = false;
                finishButton.IsEnabled = true;
                startButton.IsEnabled = false;
                stopButton.IsEnabled = true;

            }
        }

        /// <summary>
        /// The checkbox picks RTF, which keeps the colours, or plain text; the whole log is saved,
        /// and FileMode.Create overwrites an existing file.
        /// </summary>
        private void saveLogButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog savefile = new Microsoft.Win32.SaveFileDialog();
            if ((bool)CheckboxLogFormat.IsChecked) savefile.Filter = "rtf files (*.rtf)|*.rtf"; else savefile.Filter = "txt files (*.txt)|*.txt";

            if ((bool)savefile.ShowDialog())
            {
                if ((bool)CheckboxLogFormat.IsChecked)
                {
                    TextRange textrange = new TextRange(Log1.Document.ContentStart, Log1.Document.ContentEnd);
                    using (System.IO.FileStream sw = new System.IO.FileStream(savefile.FileName, System.IO.FileMode.Create))
                    {
                        textrange.Save(sw, DataFormats.Rtf);
                    }
                }
                else
                {
                    TextRange textrange = new TextRange(Log1.Document.ContentStart, Log1.Document.ContentEnd);
                    using (System.IO.FileStream sw = new System.IO.FileStream(savefile.FileName, System.IO.FileMode.Create))
                    {
                        textrange.Save(sw, DataFormats.Text);
                    }
                }    
            }
        }

        /// <summary>
        /// The current run is not interrupted; the cycle only stops scheduling further ticks after
        /// it ends. Between runs the waiting timer is stopped as with STOP.
        /// </summary>
        private void finishButton_Click(object sender, RoutedEventArgs e)
        {   

            //taky zde nastav, aby to dobehlo a nezapinalo timer v TimerClick funkci.
            dokoncit = true;
            // During a run the timer is stopped, so the next line is skipped and dokoncit alone
            // ends the cycle after the run.
            aktualizacePrvku = true;
            if (timer.IsEnabled) stopButton_Click(sender, e);
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Menu entry for resetting the stored MDB password.
            NastavitHesloMDB();
        }
    }
}
