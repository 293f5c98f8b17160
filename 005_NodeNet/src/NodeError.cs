namespace NodeNet {
	public enum NodeError {
		Success=0,
		Error=1,
		NotFound=2,
		Denied=3
	}
}
