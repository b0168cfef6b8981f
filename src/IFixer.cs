/*
 * A repair step. Providers.Fixers lists none, and nothing calls a member, so it declares none.
 */
namespace Diagnostics
{
    public interface IFixer
    {
    }
}
