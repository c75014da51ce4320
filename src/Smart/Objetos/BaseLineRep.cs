/*
 * Holds a baseline's file path, display name and numeric id as plain data.
 */
using System;

namespace Smart.Objetos
{
    public sealed class BaseLineRep
    {
        public String FilePath { get; set; }
        public String Name { get; set; }
        public int GlobalId;

        public BaseLineRep()
        {

        }


    }
}
