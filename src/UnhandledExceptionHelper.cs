/*
 * Writes a crash report for an unhandled exception to a file next to the executing assembly. The
 * constructor creates the file, RecordException appends an environment and exception dump, and
 * ReleaseResources closes it. The writer is buffered and never flushed here, so reports reach the
 * disk when ReleaseResources closes it.
 */
using System;
using System.IO;
using System.Reflection;

namespace Elvidor
{
    class UnhandledExceptionHelper
    {
        /// <summary>
        /// The install path is the assembly location up to its last backslash, and FileMode.Create
        /// replaces any earlier log of the same name.
        /// </summary>
        public UnhandledExceptionHelper(string fileName)
        {
            Assembly myAssembly = Assembly.GetExecutingAssembly();
            string exeLocation = myAssembly.Location;
            int pos = exeLocation.LastIndexOf('\\');

            _installPath = exeLocation.Substring(0, pos);
            _unhandledLogFileName = Path.Combine(_installPath, fileName);
            _outputFileStream = new FileStream(_unhandledLogFileName, FileMode.Create, FileAccess.Write);
            _outputStreamWriter = new StreamWriter(_outputFileStream);
        }

        public void RecordException(Exception exp)
        {
            if (_outputStreamWriter == null)
                return;

            // An exception that is the same object as the last one recorded is skipped, so
            // repeated reports of one crash are written once.
            if (object.ReferenceEquals(_recentRecordException, exp))
                return;

            _outputStreamWriter.WriteLine("MisaVan process crash because an unhandled CLR exception.");

            _outputStreamWriter.WriteLine("Environment Information=====================================================================");
            _outputStreamWriter.WriteLine("   CommandLine = {0}", Environment.CommandLine);
            _outputStreamWriter.WriteLine("   CurrentDirectory = {0}", Environment.CurrentDirectory);
            _outputStreamWriter.WriteLine("   ExitCode = {0}", Environment.ExitCode);
            _outputStreamWriter.WriteLine("   HasShutdownStarted = {0}", Environment.HasShutdownStarted);
            _outputStreamWriter.WriteLine("   Is64BitOperatingSystem = {0}", Environment.Is64BitOperatingSystem);
            _outputStreamWriter.WriteLine("   Is64BitProcess = {0}", Environment.Is64BitProcess);
            _outputStreamWriter.WriteLine("   MachineName = {0}", Environment.MachineName);
            _outputStreamWriter.WriteLine("   OSVersion = {0}", Environment.OSVersion);
            _outputStreamWriter.WriteLine("   ProcessorCount = {0}", Environment.ProcessorCount);
            _outputStreamWriter.WriteLine("   SystemDirectory = {0}", Environment.SystemDirectory);
            _outputStreamWriter.WriteLine("   SystemPageSize = {0}", Environment.SystemPageSize);
            _outputStreamWriter.WriteLine("   TickCount = {0}", Environment.TickCount);
            _outputStreamWriter.WriteLine("   UserDomainName = {0}", Environment.UserDomainName);
            _outputStreamWriter.WriteLine("   UserInteractive = {0}", Environment.UserInteractive);
            _outputStreamWriter.WriteLine("   UserName = {0}", Environment.UserName);
            _outputStreamWriter.WriteLine("   Version = {0}", Environment.Version);
            _outputStreamWriter.WriteLine("   WorkingSet = {0}", Environment.WorkingSet);

            _outputStreamWriter.WriteLine("Exception Information=======================================================================");
            if (exp == null)
            {
                _outputStreamWriter.WriteLine("   Exception is null.");
            }
            else
            {
                _outputStreamWriter.WriteLine("   Type = {0}", exp.GetType().ToString());
                _outputStreamWriter.WriteLine("   Message = {0}", exp.Message);
                _outputStreamWriter.WriteLine(exp.StackTrace);

                Exception innerExp = exp.InnerException;
                int cnt = 1;
                // Post-increment bounds the chain: cnt is tested at 1, 2, 3 and 4, so at most four
                // inner exceptions are written, and the fifth test, 5 < 5, stops the loop.
                while (innerExp != null && cnt++ < 5)
                {
                    _outputStreamWriter.WriteLine("InnerException==============================================================================");
                    _outputStreamWriter.WriteLine("   Type = {0}", innerExp.GetType().ToString());
                    _outputStreamWriter.WriteLine("   Message = {0}", innerExp.Message);
                    _outputStreamWriter.WriteLine(innerExp.StackTrace);

                    innerExp = innerExp.InnerException;
                }
            }

            // The exception is stored even when null, for the reference check above.
            _recentRecordException = exp;
        }

        /// <summary>
        /// Closing the writer also closes the file stream it wraps, so the stream field is cleared
        /// to skip a second Close. The stream is closed directly only when no writer exists.
        /// </summary>
        public void ReleaseResources()
        {
            if (_outputStreamWriter != null)
            {
                _outputStreamWriter.Close();
                _outputFileStream = null;
            }

            if (_outputFileStream != null)
            {
                _outputFileStream.Close();
            }
            _recentRecordException = null;
        }

        private string _installPath;
        private string _unhandledLogFileName;
        private FileStream _outputFileStream;
        private StreamWriter _outputStreamWriter;
        private Exception _recentRecordException;
    }
}
