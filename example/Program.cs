using System;

namespace SSRSTranslator
{
    /// <summary> Stands in for the report server: args are a language, then strings. </summary>
    class Program
    {
        static void Main(string[] args)
        {
            StringTranslator translator = new StringTranslator();
            for (int i = 1; i < args.Length; i++)
                Console.WriteLine(translator.Translate(args[i], args[0]));
        }
    }
}
