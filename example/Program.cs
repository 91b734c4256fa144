using System;
using System.Linq;

using Elneto.FE.Compression;
using Elneto.FE.ToolConversion;

// Usage: Example <faux id> <counter> [<counter> ...]
// Decompresses each counter with the faux id (e.g. $ALD_8B_A, or $AZI_8B_A for a multi-tool counter)
// against the INSITE server that INSITE_SERVER names, and prints its bin values.
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: Example <faux id> <counter> [<counter> ...]");
            return 1;
        }

        ToolIDCollection tools = new ToolIDCollection();
        tools.AddRange(Enum.GetValues<ToolID>());
        using (AzimuthalDecompress decompress = new AzimuthalDecompress(tools))
        {
            foreach (string counter in args.Skip(1))
            {
                double[] bins = decompress.Decompress(ulong.Parse(counter), args[0]);
                Console.WriteLine(counter + ": " + (bins == null ? "not a valid faux id" : string.Join(" ", bins)));
            }
        }
        return 0;
    }
}
