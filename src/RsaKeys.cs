/*
 * Holds one RSA public key as an XML string constant. It carries only a modulus and an exponent,
 * so it can encrypt but cannot decrypt.
 */
namespace CameraArchive
{
	internal static class RsaKeys
	{
		/// <summary>
		/// The values are Base64, in the XML key layout that RSA.FromXmlString reads.
		/// </summary>
		public const string PublicKey = "<RSAKeyValue><Modulus>yV55ZHMR1aBdaOjzdU50X48+aI2VSD0H7iUXY28Rc+NFQfg0F6pq8H3unbRX5JKCzaYy1uOHuOalNU715mo9DUYHXQfcopUcylsaT2krmnbJA5/8jqK94y7KxuG5TSecHGF4raXWN9uXRcRpw7V7WcYLqPx0+PrxFH0HYVTKHJEfv/bLADRVCKUngw/bPOFwexAp32vmLGt9jrMOCYsnWFOVgFdQiJaOQ7tZKSXesbo8cuAiBNDbBgX9VLrvhJytSGS21zQppjISF3PDNZctLv6kYcSh2QLc81aTgctkUqhwr/bkSCaTsJKtCwetJ8Z+wuDXTwu9B8swnWPREE43PLA1VjN2+QSwBp3jnjN4fxTuWvTEX5kCn7v9Spt1HLPaEcEYrR7E+ZHsBSF3pQq4j8Hmks10kEi2NSQj8C78HVP+z7/VnMZT4UiYnC8t0cbYFeU2Bgawk+haaXXJsUTvwqM5VXmBQn9Hou549hLRK6iwGWKbxiEwGdbWwvqpH8ax</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
	}
}
