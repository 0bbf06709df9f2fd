/*
 * Keeps an application name and a duplicate-free list of upper-cased process names, and checks
 * whether a given process name is in that list. Adding and lookup both upper-case with the current
 * culture and then compare ordinally, so matching ignores letter case.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Elvidor.Statis
{

    class CompetingProcessItem
    {
        private List<string> _processNames;
        private string _appName;

        public string AppName
        {
            get
            {
                return _appName;
            }
            set{
                _appName = value;
            }
        }

        public CompetingProcessItem() 
        {
            _processNames = new List<string>();
            _appName = string.Empty;
        }

        //进程名字符必须为大写
        public void AppendItem(string name) {
            string temp = name.ToUpper();
            // An empty list takes the same result as the duplicate check below, because Any on an
            // empty list is false.
            if (_processNames.Count == 0)
            {
                _processNames.Add(temp);
                return;
            }
            // Skipping a name already present keeps each process name stored once.
            if (_processNames.Any(processName => string.Compare(processName, temp, StringComparison.Ordinal) == 0))
            {
                return;
            }
            _processNames.Add(temp);
        }

        /// <summary>
        /// Returns true only for a name added earlier through AppendItem; it returns false before
        /// anything is added.
        /// </summary>
        public bool IsThirdProcess(string name) 
        {
            string temp = name.ToUpper();
            if (_processNames.Any(processName => string.Compare(processName, temp, StringComparison.Ordinal) == 0))
            {
                return true;
            }
            return false;
        }
    }
}
