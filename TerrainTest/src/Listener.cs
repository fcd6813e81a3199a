/// <summary>
/// Empty class whose constructor does nothing.
/// </summary>
class Listener {
	public Listener() {
	}
}
