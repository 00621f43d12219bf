/*
 * One method receiving an activity result's request code, result code and data.
 */
using Android.App;
using Android.Content;

namespace GameCreator.Droid
{
	public interface IActivityHandler
	{
		void Process (int requestCode, Result resultCode, Intent data);
	}
}
