/*
 * Runs a SQLUpdaterData update against a SQL Server connection: UpgradeCheck asks the check script
 * whether the database may be updated, and Upgrade executes every upgrade script batch by batch
 * while reporting progress. Both split scripts on GO lines with SplitScript, which
 * SQLUpdaterOptions also uses, and both append the executed text and any error to the optional log
 * file. Callers go on with Upgrade only when UpgradeCheck returns an empty string, and the
 * connection must already be open because neither method opens it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.IO;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace JalvaDex.Primitives
{
    /// <summary>
    /// Klasa umożliwia przeprowadzanie aktualizacji.
    /// </summary>
    public class SQLUpdaterMain
    {
        /// <summary>
        /// The update whose scripts are run; set once by the constructor.
        /// </summary>
        SQLUpdaterData _data;

        /// <summary>
        /// Path of the log file; null or empty turns logging off.
        /// </summary>
        public string File_log { get; set; }

        public SQLUpdaterMain(SQLUpdaterData data)
        {
            _data = data;
        }

        /// <summary>
        /// Wykonuje aktualizacje na wybranym połączeniu z bazą
        /// </summary>
        /// <param name="conn"></param>
        public void Upgrade(SqlConnection conn, string db_name, ProgressChangedEventHandler handler)
        {
            try
            {
                //Pobierz połączenie z SQLSERVER
                using (SqlCommand command = conn.CreateCommand())
                {
                    // Each batch may run for up to 300 seconds before it times out.
                    command.CommandTimeout = 300; //5 min

                    var scripts = new string[_data.Scripts.Count];
                    // Script texts are copied in the order the dictionary enumerates them; the
                    // keys are not used.
                    _data.Scripts.Values.CopyTo(scripts, 0);
                    for (int i = 0; i < scripts.Length; i++)
                    {
                        //zapisz log
                        Log("------------------------ SCRIPT " + (i + 1) + " GO ------------------------" + Environment.NewLine);
                        //pobierz skrypt
                        int s = 0;
                        string[] commands = SplitScript(scripts[i]);
                        foreach (string script in commands)
                        {
                            command.CommandText = script;
                            //zapisz log
                            Log(script + Environment.NewLine + "GO" + Environment.NewLine);
                            //wykonaj skrypt
                            command.ExecuteNonQuery();
                            s++;
                            if (handler != null)
                            {
                                // Integer percent: the share of finished scripts plus this
                                // script's share scaled by finished batches, e.g. 4 scripts, i =
                                // 1, 3 batches, s = 2 gives 25 + 50 / 3 = 25 + 16 = 41.
                                handler(this, new ProgressChangedEventArgs(100 * i / _data.Scripts.Count + 100 * s / _data.Scripts.Count / commands.Length, null));
                            };
                        }
                        if (handler != null)
                        {
                            // After script i ends, progress is set to its exact boundary, e.g. 50
                            // for i = 1 of 4; a script with no batches reports only this value.
                            handler(this, new ProgressChangedEventArgs(100 * (i+1) / _data.Scripts.Count , null));
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining batches and scripts; a SqlException also logs
                // the line within the batch, and the rethrown exception names the database and
                // keeps the original as inner exception.
                if (ex is SqlException)
                {
                    var sql_ex = ex as SqlException;
                    Log("Błąd " + sql_ex.Message + Environment.NewLine + "Linia: " + sql_ex.LineNumber + Environment.NewLine);
                }
                else
                {
                    Log("Błąd " + ex.Message + Environment.NewLine);
                }
                throw new Exception("Wystąpił błąd podczas wykonywania UPDATE na bazie '" + db_name + "' !" + Environment.NewLine + ex.Message,ex);
            }
        }

        /// <summary>
        /// Sprawdza czy na danej bazie można dokonać aktualizacji
        /// (komenda SQL musi zwracać pustego resulta aby możliwy był update na danej bazie)
        /// </summary>
        /// <param name="connection"></param>
        /// <returns>zwraca powód dla którego nie zezwala się na wykonanie update bazy lub pusty tekst.</returns>
        public string UpgradeCheck(SqlConnection connection, string db_name)
        {
            // With no check script the database is allowed and an empty string is returned.
            if (!String.IsNullOrEmpty(_data.CheckScript))
            {
                try
                {
                    Log("------------------------ CHECK SCRIPT ------------------------" + Environment.NewLine);
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandTimeout = 300; //5 min
                        foreach (string script in SplitScript(_data.CheckScript))
                        {
                            command.CommandText = script;
                            //zapisz log
                            Log(script + Environment.NewLine + "GO" + Environment.NewLine);
                            // Only the first column of the first row counts; a NULL comes back as
                            // DBNull whose text is empty, so it does not block.
                            object result = command.ExecuteScalar();
                            if (result != null && !String.IsNullOrEmpty(result.ToString()))
                            {
                                // The first batch with a non-empty result ends the check and its
                                // text is the reason for refusing.
                                return result.ToString();//błąd lub inna info
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Wystąpił błąd podczas sprawdzania warunków wykonania dla bazy '" + db_name + "' !" + Environment.NewLine + ex.Message,ex);
                }
            }
            return ""; //powód niewykonania
        }

        /// <summary>
        /// Errors while writing the log are swallowed, so logging never interrupts an update.
        /// </summary>
        private void Log(string message)
        {
            if (!String.IsNullOrEmpty(File_log))
            {
                try
                {
                    File.AppendAllText(File_log, message);
                }
                catch
                {
                }
            }
        }

        internal static string[] SplitScript(string script)
        {
            // Splits on a newline followed by GO as a whole word (case-sensitive) and drops empty
            // pieces; e.g. "A\r\nGO\r\nB" gives "A" and "\r\nB" where the newline is \r\n, a GO at
            // the very start is not a separator, and an empty script gives no batches.
            return Regex.Split(script, Regex.Escape(Environment.NewLine) + @"GO\b").Where(s => s != "").ToArray();
        }
    }
}
