/*
 * Asks CheckPreRequisites.IsMissing whether prerequisites are missing and prints the list it
 * writes back, or that none are.
 */
using System;
using Pelrenor.Setup;

namespace CheckPrereq
{
    internal static class Program
    {
        private static void Main()
        {
            string missing = String.Empty;
            if (CheckPreRequisites.IsMissing(ref missing))
            {
                Console.WriteLine("Missing prerequisites:" + missing);
            }
            else
            {
                Console.WriteLine("No prerequisite is missing.");
            }
        }
    }
}
