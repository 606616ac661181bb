/*
 * Member access levels, which PascalReflector maps to section headers; visDefault writes none.
 */
namespace EvviNix
{
	public enum Visibility
	{
		visDefault,
		visPrivate,
		visInternal,
		visInternalAndProtected,
		visProtected,
		visInternalOrProtected,
		visPublic
	}
}
