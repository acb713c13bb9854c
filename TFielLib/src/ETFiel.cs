namespace TFielLib
{
	/// <summary>
	/// Códigos de estado de las operaciones de firma.
	/// </summary>
	public enum ETFiel
	{
		Correcto = 0,
		AccesoDenegado = -3,
		FirmaConClaveIncorrecta = -24,
		Criptográfico = -32,
		FicheroIntermedioInaccesible = -34,
		FaltanExtensionesOcsp = -64
	}
}
