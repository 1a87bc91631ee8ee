using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace VideoPlayer {
	/// <summary>
	/// The slider the page uses as its time line and as its volume control. Pressing on it starts a
	/// move (PositionChanging); releasing it ends the move at its new value (PositionChanged).
	/// </summary>
	public class PositionSlider : Slider {
		public event EventHandler PositionChanging;
		public event EventHandler PositionChanged;

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
			base.OnMouseLeftButtonDown(e);
			if (PositionChanging != null) PositionChanging(this, e);
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
			base.OnMouseLeftButtonUp(e);
			if (PositionChanged != null) PositionChanged(this, e);
		}
	}
}
