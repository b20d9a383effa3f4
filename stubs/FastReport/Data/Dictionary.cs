// Stand-in for FastReport.Data (Dictionary and DataSourceBase): the business objects registered on a report.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace FastReport.Data
{
    /// <summary>The data sources of a report.</summary>
    public class Dictionary
    {
        private readonly List<DataSourceBase> _DataSources = new List<DataSourceBase>();

        internal IEnumerable<DataSourceBase> DataSources { get { return _DataSources; } }

        /// <summary>Registers (or replaces) a list of business objects under a name.</summary>
        public void RegisterBusinessObject(IEnumerable data, string referenceName, int maxNestingLevel, bool enabled)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            _DataSources.RemoveAll(d => string.Equals(d.Name, referenceName, StringComparison.OrdinalIgnoreCase));
            _DataSources.Add(new DataSourceBase(referenceName, data.Cast<object>().ToList(), maxNestingLevel) { Enabled = enabled });
        }

        internal DataSourceBase FindDataSource(string pName)
        {
            return _DataSources.FirstOrDefault(d => string.Equals(d.Name, pName, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>A registered data source: its rows and whether the report prints it.</summary>
    public class DataSourceBase
    {
        internal DataSourceBase(string pName, List<object> pRows, int pMaxNestingLevel)
        {
            Name = pName;
            Rows = pRows;
            MaxNestingLevel = pMaxNestingLevel;
        }

        public string Name { get; private set; }
        public bool Enabled { get; set; }
        internal List<object> Rows { get; private set; }
        internal int MaxNestingLevel { get; private set; }
    }
}
