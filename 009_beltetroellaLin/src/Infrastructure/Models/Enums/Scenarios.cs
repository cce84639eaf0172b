/*
 * Named scenario categories, the last of which is Random.
 */
namespace beltetro.ellaLin.Infrastructure.Models.Enums;

public enum Scenarios
{
    Resources,
    Games,
    Shopping,
    Work,
    Security,
    Random
}
