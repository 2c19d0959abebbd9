/*
 * Entry point that runs the merge only when the given path and its .bak companion both exist, and
 * otherwise exits silently.
 */
namespace UpdateQuinCConfig
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length > 0 && System.IO.File.Exists(args[0] + ".bak") && System.IO.File.Exists(args[0]))
            {
                UpdateQuincConfigSimplified updateQuincConfig = new UpdateQuincConfigSimplified();
                updateQuincConfig.ProcessXML(args);
            }
        }
    }
}
