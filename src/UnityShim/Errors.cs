/*
 * Assert helpers that pass a failed condition to Debug.LogError, appending the optional message to
 * the text.
 */
using UnityShim;

class Errors {
  public static void Assert(bool condition) {
    if( !condition ) {
      Debug.LogError("Assertion fired");
    }
  }
  public static void Assert(bool condition, string message) {
    if( !condition ) {
      Debug.LogError("Assertion fired: " + message );
    }
  }
}
