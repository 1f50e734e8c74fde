using System;
using Microsoft.Deployment.WindowsInstaller;

namespace ASWixCustomActions.Example
{
    /// <summary>
    /// Does Windows Installer's part and no more: makes a session on the stand-in, sets its
    /// CustomActionData, calls the named custom action and prints the ActionResult.
    /// </summary>
    public static class Program
    {
        public static int Main(String[] a_args)
        {
            if (a_args.Length != 2 || (a_args[0] != "BeforeInstallFinalize" && a_args[0] != "BeforeUninstallFinalize"))
            {
                Console.Error.WriteLine("usage: ExampleHost BeforeInstallFinalize|BeforeUninstallFinalize \"<CustomActionData>\"");
                return 2;
            }

            Session session = Session.FromHandle(new IntPtr(1), false);
            session["CustomActionData"] = a_args[1];

            ActionResult result = a_args[0] == "BeforeInstallFinalize" ? CustomActions.BeforeInstallFinalize(session) : CustomActions.BeforeUninstallFinalize(session);
            Console.WriteLine(result);
            return 0;
        }
    }
}
