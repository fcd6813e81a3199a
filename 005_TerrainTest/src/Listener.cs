class Listener {
	public Listener() {
	}
}
