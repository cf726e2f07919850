/*
 * Extension helpers that test, add and remove InputButtons flags with bitwise AND, OR and AND-NOT;
 * IsFlagSet needs every bit of flag set.
 */
namespace Quantum {
  using System;

  public static class FlagsExtensions {
    public static Boolean IsFlagSet(this InputButtons self, InputButtons flag) => (self & flag) == flag;
    public static InputButtons SetFlag(this InputButtons self, InputButtons flag) => self | flag;
    public static InputButtons ClearFlag(this InputButtons self, InputButtons flag) => self & ~flag;
  }
}
