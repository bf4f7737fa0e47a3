using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment
{
    /// <summary>
    /// Simple Logger für das Payment Plugin
    /// Logging in Datei, legacy kompatibel
    /// </summary>
    public class ZENDATRALogger
    {
        // Dateigröße nach der das Logfile gelöscht wird (10 MB)
        private const long MaxLogFileSize = 10 * 1024 * 1024;
        private static readonly SemaphoreSlim _fileLock = new SemaphoreSlim(1, 1);

        private readonly bool _showDebugInfo;
        private static string _filePath;

        /// <summary>
        /// Helper zum Ermitteln des Log-Dateipfads
        /// </summary>
        private static string ResolveLogFilePath()
        {
            if (_filePath == null)
            {
                var systemName = PluginInfo.SystemName.Replace(" ", "");
                if (systemName.Length == 0)
                {
                    systemName = "SwissShipmentCalculator";
                }

                _filePath = EngineContext.Current.Resolve<INopFileProvider>().MapPath($"Logs/{systemName}.log");
            }

            return _filePath;
        }

        /// <summary>
        /// Debug-Mode wird im Konstruktor gesetzt
        /// </summary>
        /// <param name="showDebugInfo"></param>
        public ZENDATRALogger(bool showDebugInfo = false)
        {
            _showDebugInfo = showDebugInfo;
        }

        /// <summary>
        /// Schreibt eine Nachricht in das Logfile
        /// </summary>
        /// <param name="message"></param>
        public async Task LogMessageAsync(string message)
        {
            try
            {
                if (!_showDebugInfo)
                    return;

                message = $"{DateTime.Now:HH:mm:ss.fff} - {Environment.NewLine}{message}";

                await _fileLock.WaitAsync();
                try
                {
                    var fileInfo = new FileInfo(ResolveLogFilePath());

                    if (fileInfo.Exists && fileInfo.Length > MaxLogFileSize)
                        fileInfo.Delete();

                    using var fs = new FileStream(
                        fileInfo.FullName,
                        FileMode.Append,
                        FileAccess.Write,
                        FileShare.Read);

                    using var sw = new StreamWriter(fs);
                    await sw.WriteLineAsync(message);
                }
                finally
                {
                    _fileLock.Release();
                }
            }
            catch { }
        }

        /// <summary>
        /// Löscht die Logdatei, wenn sie besteht
        /// </summary>
        public void ClearLogFile()
        {
            _fileLock.Wait();
            try
            {
                var fileInfo = new FileInfo(ResolveLogFilePath());
                if (fileInfo.Exists)
                    fileInfo.Delete();
            }
            catch { }
            finally { _fileLock.Release(); }
        }

        /// <summary>
        /// Gibt den Pfad zur Logdatei zurück
        /// </summary>
        public string GetLogFilePath()
        {
            return ResolveLogFilePath();
        }

        /// <summary>
        /// Gibt die Logdatei als Byte-Array zurück, Fileshare = read toleriert
        /// </summary>
        public async Task<byte[]> ReadAllBytesAsync()
        {
            await _fileLock.WaitAsync();
            try
            {
                var path = ResolveLogFilePath();
                if (!File.Exists(path))
                    return null;

                return await File.ReadAllBytesAsync(path);
            }
            catch { return null; }
            finally { _fileLock.Release(); }
        }
    }
}
