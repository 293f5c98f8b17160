/*
 * Delegate that receives the arguments for validating an SSL server certificate.
 */
namespace NodeNet {
	public delegate void SslSocketStream_ValidateServerCertificateCallback(ValidateServerCertificateArgs e);
}
