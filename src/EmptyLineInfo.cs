namespace UpdateQuinCConfig
{
    /// <summary>
    /// One run of blank lines in the .bak file, located by the trimmed text of the nearest
    /// non-blank lines around it.
    /// </summary>
    class EmptyLineInfo
    {
        public string Before { get; set; } // The preceding line before the empty lines
        public int Count { get; set; } // The count of consecutive empty lines
        public string After { get; set; } // The following line after the empty lines
    }
}
