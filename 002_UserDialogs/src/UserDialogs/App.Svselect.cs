namespace UserDialogs
{
	// The "svselect" dialog shows svselect's MainWindow, which reads its data through ISvselectApp.
	public partial class App : ISvselectApp
	{
	}
}
