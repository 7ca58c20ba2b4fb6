using System;
using System.Windows;

namespace Elrivan.Ux
{
    public partial class App : Application
    {
        public App()
        {
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;

            InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            MainPage page = new MainPage();
            // The page becomes the root visual before Start hooks its Loaded event, so the
            // controller's setup runs once the page is in the tree.
            this.RootVisual = page;

            // the page's InitParams may name the sync service and the user, e.g. service=http://127.0.0.1:8080/odata/,user=Ann
            string service;
            // A missing key falls back to the default below, but a key given with an empty value
            // is kept as it is.
            if (!e.InitParams.TryGetValue("service", out service))
                service = "/odata/";

            string user;
            if (!e.InitParams.TryGetValue("user", out user))
                user = "Anonymous";

            // a relative address is the sync service beside the site the app came from
            Controller.Instance.Start(page, new Uri(this.Host.Source, service), user, true);
        }

        private void Application_Exit(object sender, EventArgs e)
        {
            // lets another window open the offline store
            Controller.Instance.Close();
        }
    }
}
