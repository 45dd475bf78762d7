/*
 * Stand-in for the billing store that sells the subscription. There is no store here: it answers
 * unpaid, and Show shows that status.
 */
using System.Windows.Forms;

namespace Licensing
{
	internal static class SubscriptionStore
	{
		/// <summary>The store's receipt for this user; there is none, as nothing was bought.</summary>
		private static string receipt;

		internal static bool Check(out string status)
		{
			status = receipt == null ? "No subscription is active." : "Subscription active: " + receipt;
			return receipt != null;
		}

		/// <summary>The answer when no check has passed.</summary>
		internal static bool Empty(out string status)
		{
			status = "No licence or subscription was found. Subscribe, or load a licence file with Offline licence.";
			return false;
		}

		internal static void Show()
		{
			Check(out string status);
			MessageBox.Show(status, "Subscription");
		}
	}
}
