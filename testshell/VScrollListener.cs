using System;
using System.Windows.Forms;

namespace testshell
{
	/// <summary>
	/// Keeps the checked list and the result list on the same top row, whichever of the two is
	/// scrolled (wheel, scroll bar or keys). Neither control raises an event when it scrolls, so
	/// their top rows are compared on a timer.
	/// </summary>
	public class VScrollListener
	{
		private CheckedListBox clb;
		private ListView lv;
		private int clbTop;
		private int lvTop;
		private Timer timer = new Timer();

		public VScrollListener(ref CheckedListBox clb, ref ListView lv)
		{
			this.clb = clb;
			this.lv = lv;
			timer.Interval = 100;
			timer.Tick += new EventHandler(timer_Tick);
			clb.Disposed += new EventHandler(clb_Disposed);
			timer.Start();
		}

		private void timer_Tick(object sender, EventArgs e)
		{
			if (lv.TopItem == null)
				return;
			if (clb.TopIndex != clbTop && clb.TopIndex < lv.Items.Count)
				lv.TopItem = lv.Items[clb.TopIndex];
			else if (lv.TopItem.Index != lvTop)
				clb.TopIndex = lv.TopItem.Index;
			clbTop = clb.TopIndex;
			lvTop = lv.TopItem.Index;
		}

		private void clb_Disposed(object sender, EventArgs e)
		{
			timer.Dispose();
		}
	}
}
