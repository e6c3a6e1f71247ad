/*
 * Empty class registered with Objective-C under the name AboutBoxView; it has no state or
 * behaviour.
 */
using Foundation;
using AppKit;

namespace SpaceElevator.Client.Mac
{
	[Register ("AboutBoxView")]
	public class AboutBoxView
	{
		public AboutBoxView ()
		{
		}
	}
}
