using System;
using DorreZo;

namespace Example
{
    /// <summary>
    /// A console client that calls GlobCom as a COM client does, here through the stand-in
    /// controller in stubs/. Arguments: the controller ID, then the commands to send.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int id = int.Parse(args[0]);
            GlobCom globCom = new GlobCom();
            if (globCom.FindTheUniversalControl(id) == 0)
            {
                Console.WriteLine("No controller has ID " + id + ".");
                return 1;
            }
            globCom.initDll();
            for (int i = 1; i < args.Length; i++)
            {
                globCom.WriteOnly(args[i]);
                Console.WriteLine("sent: " + args[i]);
                Console.WriteLine("back: " + globCom.ReadSync());
            }
            return 0;
        }
    }
}
