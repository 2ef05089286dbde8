/*
 * Runs an updater window that does its work on a background thread. It records the folder it runs
 * from in the current user's registry and asks a remote endpoint for the newest launcher build. If
 * that build's ID is higher than the stored one, or the launcher executable is missing, it
 * downloads a zip, kills running launcher processes, replaces the launcher folder and stores the
 * new ID. It then either signals an already running launcher through a named event and waits for
 * its window, or starts a fresh launcher process with "-u" and forwarded arguments, and exits.
 * SetTitle and ShowText pass each status text to the UI thread, and WriteLog appends to a log file
 * in the executable's folder.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Net;
using System.Net.NetworkInformation;
using System.Diagnostics;
using Microsoft.Win32;
using System.Reflection;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.IO.Compression;
using System.Web.Script.Serialization;
using AmazingUpdater.Properties;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace AmazingUpdater
{
  /// <summary>
  /// Логика взаимодействия для MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window
  {
    /// <summary>
    /// WebClient whose requests use a settable timeout in milliseconds, 20000 (20 s) unless
    /// changed.
    /// </summary>
    public class TimedWebClient : WebClient
    {
      public int Timeout { get; set; }
      public TimedWebClient()
      {
        Timeout = 20000;
      }

      /// <summary>
      /// Every request WebClient creates passes through here, so the timeout applies to
      /// DownloadFile and DownloadString alike; the null check covers the case where the base class
      /// returns no request.
      /// </summary>
      protected override WebRequest GetWebRequest(Uri address)
      {
        WebRequest request = base.GetWebRequest(address);
        if (request != null) request.Timeout = Timeout;
        return request;
      }
    }

    public const string Comment = "Очень важный комментарий\n\nПривет\nЯ не знаю, зачем Вы сюда полезли, но, надеюсь, все самое интересное я накрыл так, чтобы вскрывать это было больнее\nНет, конечно, при большом желании вскрыть возможно все, но, надеюсь, прочие ресурсы защищены достаточно\n\nПодозреваю, Вас заинтересовал мой код или реализация продукта в целом - нет, это явно не лучшая из моих работ\nТо, что Вы сейчас вскрыли - средство автоматического обновления лаунчера и работает так, как работает, потому что так нужно\n\nЕсли вдруг Вы захотите связаться со мной - это всегда можно сделать\nНайти меня можно на следующих ресурсах:\nVK: https://vk.com/example-dev\nGitHub: https://github.com/example-dev";
    /// <summary>
    /// The launcher lives in exePath\&lt;launcherFolder&gt;\&lt;launcherFile&gt;.exe, and
    /// launcherFile is also the process name searched for when killing or restoring it.
    /// </summary>
    private static readonly string launcherFolder = "AmazingLauncher";
    private static readonly string launcherFile = "AmazingLauncher";
    /// <summary>
    /// The update archive is downloaded directly into exePath under this name and deleted after
    /// extraction.
    /// </summary>
    private static readonly string tempArchiveName = "temp.aggupdater";


    /// <summary>
    /// Used by WaitLauncherWindow to tell whether a launcher's main window is actually shown, not
    /// just created.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    public MainWindow()
    {
      #region Опрделение пути
      // If the assembly location cannot be read, the process current directory is used instead; if
      // both fail, the user is told and the process ends.
      string exePath = "";
      try
      {
        //Получаем путь текущей директории
        exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      }
      catch
      {
        try
        {
          exePath = Environment.CurrentDirectory;
        }
        catch (Exception ex)
        {
          //Если вдруг не получилось - очень странная ситуация, вряд ли возможно такое
          MessageBox.Show("Не удалось получить путь к исполняемому файлу\n\nПопробуйте отключить антивирус (в том числе встроенный) и перезагрузить компьютер\n\nЕсли Вам все еще нужна помощь, обратитесь в AMAZING SUPPORT\nНе забудьте отправить туда скриншот этого окна (клавиша PrintScreen)\n\n" + ex, "Amazing Updater");
          Environment.Exit(0);
        }
      }
      #endregion
      //Проверяем, есть ли другие запущенные экземпляры наблдюателя
      if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
      {
        // When another process with the same name exists, this instance shows a message, kills
        // every other updater instance and every launcher process, then exits itself; errors while
        // killing are ignored.
        MessageBox.Show("Программа уже запущена", "Amazing Updater");
        //Закрываем все другие экземпляры
        try
        {
          foreach (Process instanse in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName))
          {
            if (instanse.Id != Process.GetCurrentProcess().Id) instanse.Kill();
          }
          foreach (Process instance in System.Diagnostics.Process.GetProcessesByName(launcherFile))
          {
            instance.Kill();
          }
        }
        catch { }
        Environment.Exit(0);
      }

      //Инициализация окна
      InitializeComponent();
      // Height becomes a third of the primary screen height, computed with integer division before
      // the conversion (1080 / 6 = 180, times 2 = 360); width keeps the aspect ratio of the size
      // set in XAML.
      double height = (System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height / 6) * 2;
      double width = height * (this.Width / this.Height);

      this.Width = width;
      this.Height = height;
      //Запускаем полезную работу в отдельном потоке
      new Thread(new ThreadStart(delegate ()
      {
        // Any exception escaping this block is logged with the last shown title, reported to the
        // user and ends the process.
        try
        {
          SetTitle("Готовимся к запуску...");
          ShowText("Проверяем параметры...");

          //Дополнительные параметры
          try
          {
            // Sets the protocol set for the HTTPS calls that follow; if setting it fails, the
            // defaults stay in place.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;//Установка поддерживаемых типов протоколов  
          }
          catch { }
          // This flag only adds an informational message; the update flow continues the same way.
          if (Environment.GetCommandLineArgs().Contains("--nu")) MessageBox.Show("Вышло критическое обновление ресурсов игры\nДля их загрузки был запущен лаунчер\n\nПожалуйста, дождитесь запуска лаунчера и запустите игру повторно", "Amazing Updater");
          SetTitle("Инициализация веб-клиента...");
          ShowText("Инициализация веб-клиента...");
          // This client is used only for the archive download; the version query goes through the
          // static client in Web.
          WebClient webClient = new TimedWebClient();
          webClient.Headers.Add("User-Agent", "AmazingLauncher");

          SetTitle("Работаем с реестром...");
          ShowText("Создаем ветки реестра");
          // CreateSubKey opens each level when it already exists, so this line works on the first
          // run and on later runs alike.
          RegistryKey registryRoot = Registry.CurrentUser.CreateSubKey("SOFTWARE").CreateSubKey("Amazing").CreateSubKey("Launcher");
          ShowText("Ветки реестра созданы");
          ShowText("Проверяем, откуда запущена программа и сверяем путь с директорией установки...");
          // On the first run the stored path is null, so the comparison fails and this branch
          // runs.
          if (exePath != (string)registryRoot.GetValue("Path"))
          {
            ShowText("Путь не совпадает, запрашиваем разрешение на перезапись...");
            // With this flag the new location is accepted without asking; otherwise a No answer
            // ends the process before the registry is written.
            if (Environment.GetCommandLineArgs().Contains("--vkplay"))
            {
              ShowText("Запуск средствами vkplay");
            }
            else if (System.Windows.MessageBox.Show("Программа запущена не из директории установки\nИспользовать это расположение по умолчанию?", "Amazing Updater", System.Windows.MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
              ShowText("Разрешение на перезапись не получено. Завершаем работу...");
              System.Windows.MessageBox.Show("Вы отказались от изменения расположения\nПожалуйста, запустите программу по пути установки", "Amazing Updater");
              Environment.Exit(0);
            }
            ShowText("Разрешение на перезапись получено, работаем дальше...");
            // Storing the new path and dropping CurrentVersion makes the next read return 0, so
            // any server ID above 0 forces a fresh download into this location.
            registryRoot.SetValue("Path", exePath);

            try
            {
              registryRoot.DeleteValue("CurrentVersion");
            }
            catch { }
          }

          SetTitle("Ищем обновления...");
          ShowText("Получаем текущую версию...");
          // A missing value defaults to 0; the int cast works because SetValue with an int stores
          // a DWORD.
          int currentVersion = (int)registryRoot.GetValue("CurrentVersion", 0);
          ShowText($"Текущая версия: {currentVersion}");
          ShowText("Получаем актуальную версию...");
          Response response;
          try
          {
            // Call tries the primary host, then the fallback; a failure here or during
            // deserialization skips the update and goes straight to launching.
            string responseJSON = Web.GetVersionJson(exePath);
            WriteLog(exePath, "Обращение к launcher.updater: " + responseJSON);
            response = new JavaScriptSerializer().Deserialize<Response>(responseJSON);
            ShowText($"Актуальная версия: {response.response.ID}");
            ShowText("Проверяем версии на соответствие...");
            // An update also runs at the same version when the folder or executable is missing;
            // for example stored 5, server 5 and no exe means a reinstall.
            if (response.response.ID > currentVersion || !Directory.Exists(exePath + @"\" + launcherFolder) || !File.Exists(exePath + @"\" + launcherFolder + @"\" + launcherFile + ".exe"))
            {
              #region Обновляем версию

              // Failures inside this block are logged and the old version is launched;
              // CurrentVersion is written only at the end, so a failed update is retried on the
              // next start.
              try
              {
                ShowText("Обнаружено несоответствие версий. Начинаем процесс обновления...");
                #region Скачиваем новую версию
                ShowText("Загружаем обновление...");
                try
                {
                  // The download happens before anything is killed or deleted, so a network
                  // failure leaves the installed launcher untouched.
                  webClient.DownloadFile(response.response.url, exePath + @"\" + tempArchiveName);
                }
                catch (Exception ex)
                {
                  ShowText("Ошибка при загрузке обновлений. Проверьте подключение к сети и доступность папки...");
                  WriteLog(exePath, $"Произошла ошибка при загрузке обновления до версии {response.response.ID}", ex);
                  throw ex;
                }

                ShowText("Обновление загружено");
                #endregion
                #region Уничтожаем запущенные экземпляры
                ShowText("Уничтожаем запущенные экземпляры лаунчера...");
                // Running launchers are killed and awaited before the folder is deleted, because
                // their open files would block the delete.
                Process[] instances = Process.GetProcessesByName(launcherFile);
                if (instances.Length > 0)
                {
                  foreach (Process instance in instances)
                  {
                    ShowText($"Ликвидирован процесс: {instance.ProcessName} ({instance.Id})");
                    instance.Kill();
                    instance.WaitForExit();
                  }
                  Thread.Sleep(1000);
                }
                ShowText("Запущенных экземпляров лаунчера нет");
                #endregion
                #region Удаляем старую версию
                ShowText("Удаление старой версии...");
                try
                {
                  // The recursive delete is needed because ExtractToDirectory throws when target
                  // files already exist.
                  if (Directory.Exists(exePath + @"\" + launcherFolder)) Directory.Delete(exePath + @"\" + launcherFolder, true);
                  Thread.Sleep(1000);
                  ShowText("Старая версия удалена");
                }
                catch (Exception ex)
                {
                  // If deletion fails, the update is abandoned after a 5 s pause and the
                  // downloaded archive stays on disk.
                  ShowText("Обновление загружено, но что-то блокирует доступ к папке. Запускаем старую версию...");
                  WriteLog(exePath, $"Произошла ошибка при удалении старой версии ({currentVersion}) для обновления до версии {response.response.ID}", ex);
                  Thread.Sleep(5000);
                  throw ex;
                }
                #endregion
                #region Разархивация

                ShowText("Начинаем разархивацию пакета...");
                // The archive is disposed before the temporary file is deleted, so the open handle
                // does not block the delete.
                ZipArchive archive = ZipFile.Open(exePath + @"\" + tempArchiveName, ZipArchiveMode.Read);
                archive.ExtractToDirectory(exePath + @"\" + launcherFolder);
                ShowText("Пакет разархивирован");
                archive.Dispose();
                try
                {
                  // A failed archive delete is only logged; the update still counts as done.
                  File.Delete(exePath + @"\" + tempArchiveName);
                  ShowText("Временный архив удален");
                }
                catch (Exception ex)
                {
                  WriteLog(exePath, "Произошла ошибка при удалении временного архива", ex);
                }

                #endregion
                registryRoot.SetValue("CurrentVersion", response.response.ID);
              }
              catch (Exception ex)
              {
                WriteLog(exePath, $"Произошла ошибка при обновлении версии до {response.response.ID}: Запускаем программу на версии {currentVersion}", ex);
              }



              #endregion
            }
            else
            {
              ShowText("Текущая версия соответствует последней");
            }

            ShowText("Проверка соответствия версий завершена");
          }
          catch (Exception ex)
          {
            // The version check failed, so launching proceeds with whatever is installed.
            ShowText("Ошибка при получении последней версии. Проверьте подключение к сети...");
            WriteLog(exePath, $"Произошла ошибка при обращении к API для получения последней версии", ex);
          }

          SetTitle("Запускаем лаунчер...");
          ShowText("Ищем экземпляр лаунчера...");
          // This snapshot of running launchers is reused below to kill them when they cannot be
          // restored.
          Process[] processes = Process.GetProcessesByName(launcherFile);
          try
          {
            // Setting the named event is the restore signal for a running launcher. A missing
            // event, no running process or a failed wait all end in the catch below, which
            // restarts the launcher.
            if (processes.Length > 0 && EventWaitHandle.TryOpenExisting("Global\\AmazingLauncher", out EventWaitHandle eventWaitHandle))
            {
              ShowText("Лаунчер уже запущен, восстанавливаем...");
              eventWaitHandle.Set();
              ShowText("Ожидаем восстановления лаунчера");
              WriteLog(exePath, "Ожидаем восстановления лаунчера");
              // The delays are waited in turn, at most 28700 ms in total (700 + 1500 + 3500 + 8000
              // + 15000).
              if (!WaitLauncherWindow(new int[] { 700, 1500, 3500, 8000, 15000 }))
              {
                ShowText("Ошибка восстановления лаунчера");
                WriteLog(exePath, "Ошибка восстановления лаунчера");
                throw new Exception("Лаунчер не восстановлен");
              }
              ShowText("Лаунчер восстановлен");
              WriteLog(exePath, "Лаунчер восстановлен");
            }
            else
            {
              throw new Exception("Лаунчер не запущен");
            }
          }
          catch
          {
            Thread.Sleep(3000);
            ShowText("Запускаем новый экземпляр лаунчера...");
            Thread.Sleep(2000);
            #region Уничтожаем какие-либо экземпляры
            // Each process from the earlier snapshot is killed and awaited for up to 10 s; errors,
            // such as a process that already exited, are ignored.
            foreach (Process instance in processes)
            {
              try
              {
                instance.Kill();
                instance.WaitForExit(10000);
              }
              catch { }
              Thread.Sleep(500);
            }
            #endregion
            #region Параметры запуска
            string parameters = "";
            try
            {
              // Only arguments containing "++" are forwarded, joined by spaces; for example "a ++x
              // ++y" gives "++x ++y". With none, Aggregate throws on the empty sequence and
              // parameters stays empty.
              parameters = Environment.GetCommandLineArgs().Where(arg => arg.Contains("++")).Aggregate((arg1, arg2) => arg1 + " " + arg2);
            }
            catch { }
            ShowText("Устанавливаем параметры запуска...");
            // The exe is started with the launcher folder as its working directory, and "-u"
            // always comes first in its arguments.
            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
              FileName = exePath + @"\" + launcherFolder + @"\" + launcherFile + ".exe",

              UseShellExecute = false,
              WorkingDirectory = exePath + @"\" + launcherFolder + @"\",
              Arguments = "-u " + parameters
            };
            // A missing exe here means both the install and the update failed; the exception
            // reaches the outer handler, which shows the error and exits.
            if (!File.Exists(processStartInfo.FileName))
            {
              SetTitle("Ошибка при загрузке");
              ShowText("Произошла ошибка при скачивании обновления");
              throw new Exception("Произошла ошибка при скачивании обновления: попробуйте отключить антивирус (в том числе встроенный) и перезагрузить компьютер");
            }
            #endregion
            ShowText("Запускаем процесс...");
            Process.Start(processStartInfo);
            ShowText("Лаунчер запущен");
            WriteLog(exePath, $"Лаунчер успешно запущен");
          }



          //Работа окончена - закрываем лаунчер
          Environment.Exit(0);
        }
        catch (Exception ex)
        {
          // Runs through the dispatcher so TitleLabel.Text is read on the UI thread; it holds the
          // last step title that was set.
          Invoke(new Action(() => WriteLog(exePath, "Произошла ошибка при запуске лаунчера. Последний шаг: " + TitleLabel.Text, ex)));
          SetTitle("Произошла ошибка");
          MessageBox.Show("Произошла ошибка\nПожалуйста, сделайте скриншот этого окна (клавиша PrintScreen)\n\n" + ex + "\n\nДля устранения проблемы самостоятельно попробуйте временно отключить антивирус (в том числе встроенный) и перезагрузить компьютер\nЕсли Вам все еще нужна помощь, обратитесь в AMAZING SUPPORT: vk.com/example-support", "Amazing Updater");
          Environment.Exit(0);
        }
      })).Start();
    }
    /// <summary>
    /// Blocks the worker thread until the UI thread applies the title; while the window is not
    /// visible, the text is left unchanged.
    /// </summary>
    private void SetTitle(string title)
    {
      Invoke(new Action(() =>
      {

        //Скрываемся - не пытаемся менять текст, потому что когда-нибудь где-нибудь они начнут отображать это (если начинали - фиг знает)
        if (this.Visibility != System.Windows.Visibility.Visible) return;
        TitleLabel.Text = title;
      }));

    }
    /// <summary>
    /// Same as SetTitle, but for the subtitle line that shows each individual step.
    /// </summary>
    private void ShowText(string subtitle)
    {
      Invoke(new Action(() =>
      {
        if (this.Visibility != System.Windows.Visibility.Visible) return;
        SubtitleLabel.Text = subtitle;
      }));
    }
    /// <summary>
    /// Dispatcher.Invoke runs the action synchronously on the window's thread, so the worker waits
    /// for it and exceptions from the action come back to the caller.
    /// </summary>
    private void Invoke(Action action)
    {
      this.Dispatcher.Invoke(action);
    }

    /// <summary>
    /// Builds request addresses as base plus "/" plus the method name; for example "updater" gives
    /// Host + "/updater", and Fallback is tried the same way.
    /// </summary>
    public static class Web
    {
      private static readonly string Host = "https://updates.launcher.example/russia/launcher";
      private static readonly string Fallback = "https://updates-fallback.launcher.example/russia/launcher";

      /// <summary>
      /// A single shared client serves all calls; in the shown code it is only called from the
      /// worker thread.
      /// </summary>
      private static readonly WebClient webClient = new TimedWebClient()
      {
        Timeout = 20000
      };

      /// <summary>
      /// An exception from the primary host is logged and the same request goes to the fallback; if
      /// that also fails, its exception goes to the caller.
      /// </summary>
      private static string Call(string method, string exePath)
      {
        try
        {
          return webClient.DownloadString(Host + "/" + method);
        }
        catch (Exception ex)
        {
          WriteLog(exePath, "Вызвано исключение при обращении к основному хосту", ex);
          return webClient.DownloadString(Fallback + "/" + method);
        }
      }

      public static string GetVersionJson(string exePath)
      {
        return Call("updater", exePath);
      }
    }

    /// <summary>
    /// Ожидание появления видимого окна лаунчера, вернёт false, если лаунчер не запущен или его окно так и не появилось
    /// </summary>
    private bool WaitLauncherWindow(int[] milliseconds)
    {
      // Sleeps before each check; returns false as soon as no launcher process exists, and true
      // once any launcher has a visible main window. Errors in one round are ignored and the next
      // delay follows.
      foreach (int ms in milliseconds)
      {
        try
        {
          Thread.Sleep(ms);
          Process[] processes = Process.GetProcessesByName(launcherFile);
          if (processes.Length < 1) return false;
          foreach (Process process in processes)
          {
            if (process.MainWindowHandle != IntPtr.Zero && IsWindowVisible(process.MainWindowHandle))
            {
              return true;
            }
          }
        }
        catch { }
      }
      return false;
    }

    /// <summary>
    /// Запись в лог-файл, все ошибки локализуются
    /// </summary>
    public static void WriteLog(string path, string text, Exception exception = null)
    {
      try
      {
        // Each entry is a time-and-date line, an optional tab-indented exception and a blank line;
        // the date and time formats follow the current culture.
        string logFileName = path + @"\logs.log";
        File.AppendAllText(logFileName, "[" + DateTime.Now.ToShortTimeString() + " - " + DateTime.Now.ToShortDateString() + "] " + text + "\n");
        if (exception != null) File.AppendAllText(logFileName, "\tСопутствующее исключение: " + exception.ToString() + "\n");
        File.AppendAllText(logFileName, "\n");
      }
      catch { }
    }
    /// <summary>
    /// DragMove moves the window while the left button stays pressed on the border.
    /// </summary>
    protected void MainBorderMouseLeftButtonDown(object sender, RoutedEventArgs e)
    {
      DragMove();
    }
  }
}
