/*
 * Starts the program through the Visual Basic application framework: Main hands its arguments to
 * the one shared MyApplication, whose Run then calls OnCreateMainForm to take a MainHiddenForm as
 * main form. MyProject keeps that instance and one Computer for the whole process.
 */
using System;
using Microsoft.VisualBasic.ApplicationServices;
using Microsoft.VisualBasic.Devices;

namespace BraraNex.Aves.ArchiviaDoc.My
{
    internal static class MyProject
    {
        private static readonly Computer computer = new Computer();
        private static readonly MyApplication application = new MyApplication();

        public static Computer Computer
        {
            get { return computer; }
        }

        public static MyApplication Application
        {
            get { return application; }
        }
    }

    public class MyApplication : WindowsFormsApplicationBase
    {
        [STAThread]
        public static void Main(string[] args)
        {
            MyProject.Application.Run(args);
        }

        protected override void OnCreateMainForm()
        {
            this.MainForm = new MainHiddenForm();
        }
    }
}
