/*
 * Empty class registered with Objective-C under the name AboutBoxViewController; it has no state
 * or behaviour.
 */
using Foundation;

namespace SpaceElevator.Client.Mac
{
	[Register ("AboutBoxViewController")]
	public class AboutBoxViewController
	{
		public AboutBoxViewController ()
		{
		}
	}
}
