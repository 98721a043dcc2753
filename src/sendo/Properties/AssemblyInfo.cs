// log4netの設定をApp.config(SendO.dll.config)から読み込む
[assembly: log4net.Config.XmlConfigurator(Watch = true)]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("SendO.Tests")]
