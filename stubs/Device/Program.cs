// Stand-in for the phone: starts the app's launcher activity on the stand-in Android host, reads the
// user's actions from standard input, one a line, and prints the screen whenever it changes.
using System;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Webkit;
using Stubs;

string shown = null;
// Runs before the looper and after each message: it prints a link the browser was given once, then
// prints the screen only when its text differs from the last one printed.
Phone.Step = () => {
	var view = Phone.Foreground.Showing ();
	if (Phone.Browser != null)
		Console.WriteLine ("browser opens " + Phone.Browser);
	Phone.Browser = null;
	var screen = view?.Url == null ? null : "shows " + view.Url
		+ (view.Url.StartsWith ("file:") && view.Script != null ? " : " + view.Script : "")
		+ (Phone.Screen != null ? "\n  screen open: " + Phone.Screen.Value.Intent : "");
	if (screen != null && screen != shown)
		Console.WriteLine (shown = screen);
};
var activity = Phone.Start (Assembly.Load ("GameCreator.Droid"));

string line;
while (!activity.IsFinishing && (line = Console.ReadLine ()) != null) {
	var words = line.Trim ().Split (' ', 2);
	var arg = words.Length > 1 ? words [1].Trim () : null;
	Console.WriteLine ("> " + line);
	try {
		switch (words [0]) {
		case "tap": activity.Tap (arg); break;
		case "fail": activity.Fail (arg == "ssl" ? null : Enum.Parse<ClientError> (arg)); break;
		case "offline": Phone.Online = false; break;
		case "online": Phone.Online = true; break;
		case "retry": activity.CallInterface ("GameCreatorAppApi", "Retry"); break;
		case "back": activity.Back (); break;
		case "ok": Phone.Answer (Result.Ok, arg); break;
		case "cancel": Phone.Answer (Result.Canceled); break;
		default: Console.WriteLine ("actions: tap URL, fail HostLookup|Connect|Unknown|ssl, offline, online, retry, back, ok [ACCOUNT], cancel"); break;
		}
	} catch (Exception e) {
		Console.WriteLine ("! " + (e.InnerException ?? e).Message);
	}
}
if (activity.IsFinishing)
	Console.WriteLine ("app closed");
