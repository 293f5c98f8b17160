namespace NodeNet {
	// Called when a content is requested and a promise is returned.
	public delegate void ContentRequiredCallback(ContentRequiredArgs e);
}
