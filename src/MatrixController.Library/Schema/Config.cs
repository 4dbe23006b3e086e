/*
 * One configuration setting: a key, its value, and whether it may be viewed or edited.
 */
using System;

namespace MatrixController.Library.Schema
{
    public class Config
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public bool IsViewable { get; set; }
        public bool IsEditable { get; set; }
    }
}
