/*
 * Holds one string constant in a static class of test owners.
 */
namespace Testing.Core
{
    public static class TestOwners
    {
        public const string GarnonoD_Bang = "Alex Sample";
    }
}
