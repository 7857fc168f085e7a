/*
 * Holds two helpers gated by an activation flag: DynamicAssistance turns on unless the global
 * profile is a web application, and its handlers return false or return early, while LanguageHint
 * hooks Restart to a region's language-change event.
 */
namespace TalviMex.Control {
	public class DynamicAssistance {
		public bool Activated { get; set; }

		public DynamicAssistance(Worksheet worksheet) {
			// The flag comes from the global profile at construction; the worksheet argument is
			// not kept.
			Activated = !Manager.GlobalProfile.IsWebApplication;
		}

		public bool HandleWheel(int wheelDelta) {
			if (!Activated)
				return false;
			return false;
		}

		public void Hide() {
			if (!Activated)
				return;
		}

		public bool HandleInput(string value) {
			if (!Activated)
				return false;

			return false;
		}

		public void ScrollChanged(int xBar, int yBar) {
			if (!Activated)
				return;
		}

		public void DetachEvent(RegionEvaluable region) {
		}

		public void AttachEvent(RegionEvaluable region) {
		}

		public void ShowIfNeed(RegionBase CurrentRegion, bool mainRegion) {
			if (!Activated)
				return;
		}

		public void ShowIfNeed(Manager.Term currentTerm) {
			if (!Activated)
				return;
		}
	}

	public class LanguageHint : Manager.ErrorControl {
		bool activated;
		public bool Activated {
			get { return activated; }
		}

		public void AttachEvent(RegionTranslatable sender) {
			sender.onValueLanguageChanged += new ValueLanguageChanged(Restart);
		}
		
		public void DetachEvent(RegionTranslatable sender) {
			// A new delegate for the same method and instance still removes the earlier
			// subscription, because delegate equality compares target and method.
			sender.onValueLanguageChanged -= new ValueLanguageChanged(Restart);
		}
		
		public void Verify() {
			if (!Activated)
				return;
		}

		public void Restart (RegionTranslatable sender, bool perform) {
		}
	}
}
