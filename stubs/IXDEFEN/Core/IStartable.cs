/*
 * Stand-in for the maker's IXDEFEN.Core IStartable interface, which no package registry serves.
 * The device and storage providers implement it; callers cast a provider to it and call Start
 * before reading the provider's contents.
 */
namespace IXDEFEN.Core
{
	public interface IStartable
	{
		void Start();
	}
}
