/*
 * An unordered list of equations to dirty when a variable changes. Because it is a struct,
 * Subscribe and Unsubscribe change the copy they run on and return it. Callers must store the
 * result back, as Scope does.
 */
namespace Zendazo.Runtime {
	public struct NotificationList {
		public Equation[] Equations;
		public int Count;
		
		public NotificationList Subscribe(Equation eq) {
			if (Equations == null) { Equations = new Equation[4]; }
			if (Count == Equations.Length) {
				var origequations = Equations;
				Equations = new Equation[Equations.Length * 2];
				origequations.CopyTo(Equations, 0);
			}
			Equations[Count++] = eq;
			return this;
		}

		public NotificationList Unsubscribe(Equation eq) {
			if (Equations == null) { throw new ZendazoRuntimeException("unmatched unsubscribe"); }
			for (var i = 0; i < Count; i++) {
				// Matches by reference. A duplicate subscription is removed one entry per call.
				if ((object)eq == (object)Equations[i]) {
					if (Count == 1) {
						Equations = null;
						Count = 0;
					} else {
						// Removal moves the last element into the gap, so order is not kept.
						// Removing the only entry drops the array entirely.
						Equations[i] = Equations[--Count];
					}
					return this;
				}
			}
			throw new ZendazoRuntimeException("unmatched unsubscribe");
		}

		public void Dirty() {
			if (Equations != null) {
				for (var i = 0; i < Count; i++) {
					Equations[i].Dirty();
				}
			}
		}
	}
}
