/*
 * Declares callbacks for an open or close change and for a finished pan with its two offsets.
 */
using Xamarin.Forms;



namespace BraroTec.Tasks
{
	public delegate void OnOpenOrCloseDelegate(bool isopen);
	public delegate void PanCompletedDelegate(double dx, double by);
	
}
