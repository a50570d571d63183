/*
 * Creates file loggers under a per-day folder of the log directory and keeps a registry of them.
 * Just after each midnight, every registered logger is moved into the new day's folder. Day
 * folders three or more whole days old are then zipped into a year and month backup tree and
 * deleted. The registry is a list of LogPath entries, each holding a logger and its path relative
 * to the day folder, guarded by one lock used only in write mode. The rollover timer is one-shot
 * and re-armed from its own callback.
 */
using System;
using System.Collections.Generic;
using EldeRix.Domain;
using System.IO;
using System.Threading;
using Ionic.Zip;
using Ionic.Zlib;

namespace EldeRix.Log
{
    public static class Logger
    {
        /// <summary>
        /// Методы создания логгеров
        /// </summary>
        public enum LoggerTypes
        {
            File
        }

        private static readonly List<LogPath> _loggers = new List<LogPath>();
        /// <summary>
        /// A static initializer, so the countdown starts on the first use of Logger.
        /// </summary>
        static readonly Timer _reopenTimer = new Timer(ReopenTimerCallback, null, GetReopenTime(), Timeout.InfiniteTimeSpan);
        private static readonly ReaderWriterLockSlim _locker = new ReaderWriterLockSlim();

        /// <summary>
        /// Returns the time until 00:00:05 tomorrow. Example: at 23:59:50 it returns 15 s; at
        /// 10:00:00 it returns 14 h 0 min 5 s.
        /// </summary>
        private static TimeSpan GetReopenTime()
        {
            var now = DateTime.Now;
            var date = new DateTime(now.Year, now.Month, now.Day, 0,0, 5);
            date = date.AddDays(1);
            return date - now;
        }

        private static void ReopenTimerCallback(object state)
        {
            // Re-armed first, so the next rollover stays scheduled even after the early return
            // with no loggers or an exception; the catch below shortens the delay to one minute.
            _reopenTimer.Change(GetReopenTime(), Timeout.InfiniteTimeSpan);
            try
            {
                _locker.EnterWriteLock();
                if (_loggers.Count == 0)
                {
                    return;
                }
                // The folder name comes from the current culture's short date; the "??.??.????"
                // pattern below finds only names of that two-two-four shape.
                var newPath = Path.Combine(AppSettings.Instance.LogDirectory, DateTime.Now.ToShortDateString());
                for (int i = 0; i < _loggers.Count; i++)
                {
                    // If one Reopen throws, the rest and the archiving are skipped; the one-minute
                    // retry then reopens every logger again.
                    _loggers[i].Logger.Reopen(Path.Combine(newPath, _loggers[i].AfterDatePath));
                }

                try
                {
                    var dates = Directory.EnumerateDirectories(AppSettings.Instance.LogDirectory, "??.??.????");
                    var monthNames = new[]
                    {
                        "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь", "Июль", "Август", "Сентябрь", "Октябрь", "Ноябрь",
                        "Декабрь"
                    };
                    foreach (var date in dates)
                    {
                        var dirDate = Directory.GetCreationTime(date);
                        // Days counts whole days only, so a folder created 2 days 23 hours ago
                        // gives 2 and is kept. Today's folder, created by the reopen above, is
                        // always kept.
                        if ((DateTime.Now - dirDate).Days <= 2)
                        {
                            continue;
                        }

                        // Example path: AppDirectory/Log backups/<year>г/<month name>. Month 1 to
                        // 12 indexes the twelve names at 0 to 11.
                        var backupPath = Path.Combine(AppSettings.Instance.AppDirectory, "Log backups",
                            $"{dirDate.Year}г", monthNames[dirDate.Month - 1]);
                        if (!Directory.Exists(backupPath))
                        {
                            Directory.CreateDirectory(backupPath);
                        }

                        using (ZipFile zip = new ZipFile(Path.Combine(backupPath, $"{Path.GetFileName(date)}.zip")))
                        {
                            // A folder that fails to zip stops the remaining folders for this run;
                            // errors are swallowed by the catch below. The level applies to the
                            // entries added after it is set.
                            zip.CompressionLevel = CompressionLevel.Level7;
                            zip.AddDirectory(date);
                            zip.Save();
                        }

                        try
                        {
                            // Runs only after the archive is saved. A folder that cannot be
                            // deleted stays in place for a later rollover.
                            Directory.Delete(date, true);
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
                // Replaces the next-midnight schedule set at the top with a retry one minute
                // later.
                _reopenTimer.Change(TimeSpan.FromMinutes(1), Timeout.InfiniteTimeSpan);
            }
            finally
            {
                _locker.ExitWriteLock();
            }
        }

        /// <summary>
        /// Получить класс-логгер
        /// </summary>
        /// <param name="logType">Тип логгера</param>
        /// <param name="obj">Сущность, для которой получается логгер</param>
        /// <param name="fileName">Имя файла лога (по умолчанию имя типа сущности)</param>
        /// <returns></returns>
        public static ILogger GetLogger(LoggerTypes logType, object obj, string fileName = null)
        {
            // fileName defaults to the runtime type name of obj. Under LogDirectory/<short date>,
            // a protocol logs to ProtocolTypes/<type>/<fileName>.log, a connection to
            // Connections/<fileName>.log, and anything else to <fileName>.log.
            fileName = fileName ?? obj.GetType().Name;
            if (logType == LoggerTypes.File)
            {
                var basePath = Path.Combine(AppSettings.Instance.LogDirectory, DateTime.Now.ToShortDateString());

                string path = string.Empty;

                if(obj is EldeRix.Protocols.IProtocol)
                {
                    path = Path.Combine("ProtocolTypes", obj.GetType().Name, $"{fileName}.log");
                }
                else if (obj is Domain.IConnection)
                {
                    path = Path.Combine("Connections", $"{fileName}.log");
                }
                else
                {
                    path = $"{fileName}.log";
                }

                var logger = new FileLogger(Path.Combine(basePath, path), true);
                // Overrides the true passed to the constructor with the current DebugMode setting.
                logger.DebugEnable = AppSettings.Instance.DebugMode;

                try
                {
                    _locker.EnterWriteLock();
                    // The relative path is stored so the nightly rollover can place the logger
                    // under the new day folder.
                    _loggers.Add(new LogPath(logger, path));
                }
                finally
                {
                    _locker.ExitWriteLock();
                }

                // Opened after registration and outside the lock, so the logger stays registered
                // even if Open throws.
                logger.Open();

                return logger;
            }

            // Reached only for a LoggerTypes value other than File.
            throw new NotSupportedException("Данный тип не поддерживается");
        }

        /// <summary>
        /// Affects only loggers already registered; loggers created later read DebugMode in
        /// GetLogger.
        /// </summary>
        public static void SetDebugEnable(bool val)
        {
            try
            {
                _locker.EnterWriteLock();
                for (int i = 0; i < _loggers.Count; i++)
                {
                    _loggers[i].Logger.DebugEnable = val;
                }
            }
            finally
            {
                _locker.ExitWriteLock();
            }
        }

        /// <summary>
        /// Закрывает логгер
        /// </summary>
        /// <param name="logger"></param>
        public static void Close(ILogger logger)
        {
            // Removes every registry entry for this logger, then closes it outside the lock.
            try
            {
                _locker.EnterWriteLock();
                _loggers.RemoveAll(lp => lp.Logger == logger);
            }
            finally
            {
                _locker.ExitWriteLock();
            }
            switch (logger.Type)
            {
                case LoggerTypes.File:
                    (logger as FileLogger)?.Close();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Each logger is flushed and then closed while the registry lock is held.
        /// </summary>
        public static void CloseAll()
        {
            try
            {
                _locker.EnterWriteLock();
                for (int i = 0; i < _loggers.Count; i++)
                {
                    _loggers[i]?.Logger?.Save();
                    _loggers[i]?.Logger?.Close();
                }
                // Closed loggers leave the registry, so the daily rollover does not reopen them.
                _loggers.Clear();
            }
            finally
            {
                _locker.ExitWriteLock();
            }
        }
    }
}
