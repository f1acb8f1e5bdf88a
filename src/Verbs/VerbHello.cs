/*
 * Defines a CLAP verb that prints a greeting for the given name.
 */
using CLAP;
using System;

namespace SolleTo.Verbs
{
    public class VerbHello
    {
        [Verb]
        public static void Hello(string name)
        {
            Console.WriteLine("Hello {0}", name);
        }

    }
}
