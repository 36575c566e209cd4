using System;
using LCToLVCSharp;

namespace LCToLVCSharpExample
{
    // Does the host's part: answers each request with an echo of it. The stand-in from stubs/
    // plays the pipe's other end and sends each command-line argument as one request.
    class Program
    {
        static void Main(string[] args)
        {
            LabCentralAPI api = new LabCentralAPI();
            LabCentralAPI.lc_iViewSysAPIMsgW += msg =>
            {
                Console.WriteLine("host got:    \"" + msg + "\"");
                api.iViewSysAPIRespW("echo: " + msg);
            };
            api.StartServer();
            using (LabViewPipeClient client = new LabViewPipeClient(5000))
            {
                foreach (string arg in args)
                {
                    Console.WriteLine("client got:  \"" + client.Ask(arg) + "\"");
                }
            }
            api.StopServer();
        }
    }
}
