/*
 * Describes one source an equation read while evaluating. Two entries are the same source when
 * they have the same kind and the same target object, plus the same slot index for Variable or the
 * same name for DynamicVariable. Equation matches old and new lists with Equals and, for large
 * lists, uses entries as dictionary keys.
 */
using System.Runtime.CompilerServices;

namespace Zendazo.Runtime {

	
	public struct Dependency {
		public DependencyType Type;
		public object Target;
		public int SlotIndex;
		public string VariableName;

		public override string ToString() {
			return string.Format("Type={0}, Target={1}, SlotIndex={2} VariableName={3}", Type, Target, SlotIndex, VariableName);
		}

		public override int GetHashCode() {
			var hc = Type.GetHashCode();
			if (Type == DependencyType.Variable) {
				hc ^= SlotIndex.GetHashCode();
			}
			if (Type == DependencyType.DynamicVariable) {
				hc ^= VariableName.GetHashCode();
			}
			if (Type != DependencyType.None && Target != null) {
				// Uses the identity hash, which fits the reference comparison of Target in Equals.
				hc ^= RuntimeHelpers.GetHashCode(Target);
			}
			return hc;
		}

		public bool Equals(Dependency other) {
			if (Type != other.Type) { return false; }
			// None entries are equal whatever their other fields hold. Equation blanks matched old
			// entries to default, which is None, so they drop out of later matching.
			if (Type == DependencyType.None) { return true; }
			if (Target != other.Target) { return false; }
			if (Type == DependencyType.Variable) {
				if (SlotIndex != other.SlotIndex) { return false; }
			}
			if (Type == DependencyType.DynamicVariable) {
				if (VariableName != other.VariableName) { return false; }
			}
			return true;
		}
	}
}
