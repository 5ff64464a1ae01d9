/// <summary>
/// Holds session id and nonce as ulongs, credentials and a generation.
/// </summary>
internal struct SessionToken
{
	public ulong SessionId;
	public ulong Nonce;
	public CredentialRecord Credentials;
	public uint Generation;
}
