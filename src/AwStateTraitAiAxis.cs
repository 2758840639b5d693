/// <summary>
/// The twelve AI weight axes, 0 to 11, in the order of AwStateTraitAiBehavior.Get.
/// </summary>
public enum AwStateTraitAiAxis
{
    Defense = 0,
    Reserves = 1,
    Offense = 2,
    Industry = 3,
    Research = 4,
    Land = 5,
    Fleet = 6,
    Aviation = 7,
    Trade = 8,
    Alliances = 9,
    Peace = 10,
    WarInitiative = 11
}
