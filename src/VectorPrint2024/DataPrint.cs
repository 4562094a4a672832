/*
 * A print job serialized to JSON: document type, paper, target printer name, id and an ordered
 * list of Dato entries.
 */
using System;
using System.Collections.Generic;

namespace VectorPrint2024
{
    public class DataPrint
    {
        public String id { get; set; }
        public String papel { get; set; }
        public String tipoDocumento { get; set; }
        public String nombreImpresora { get; set; }
        public List<Dato> dato { get; set; }
    }
}
