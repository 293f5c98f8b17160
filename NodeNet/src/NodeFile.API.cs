/*
 * Declares callback delegates for file operations, each with its own argument type: getting
 * attributes or size, closing, and reading or writing bytes.
 */
namespace NodeNet {
	public delegate void NodeFileGetAttributesCallback(NodeFileGetAttributesArgs e);

	public delegate void NodeFileClosedCallback(NodeFileClosedArgs e);

	public delegate void NodeFileGetSizeCallback(NodeFileGetSizeArgs e);
	public delegate void NodeFileReadBytesCallback(NodeFileReadBytesArgs e);
	public delegate void NodeFileWriteBytesCallback(NodeFileWriteBytesArgs e);
}
