/*
 * One entry of a job: a type tag paired with its string value.
 */
using System;

namespace VectorPrint2024
{
    public class Dato
    {
        public String type { get; set; }
        public String value { get; set; }
    }
}
