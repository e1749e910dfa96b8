/*
 * Marks enum members with an export option name and an advanced flag; GetExportOptionInfo reads
 * the marker back through reflection, and the flag defaults to false.
 */
using System;
using EntitiesExporters.Exporters.Enumerables;

namespace EntitiesExporters.Export
{
    public class ExportOptionAttribute : Attribute
    {
        public string Name { get; protected set; }
        public bool IsAdvanced { get; protected set; }
        
        public ExportOptionAttribute(
            string name,
            bool isAdvanced = false)
        {
            Name = name;
            IsAdvanced = isAdvanced;
        }
    }
}
