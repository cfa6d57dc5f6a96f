/*
 * The kinds of side quest: how a quest is placed on the world map, which rule completes it, and
 * for the rescue kinds which skill is rolled.
 */
namespace SmartQuestGenerator
{
    public enum SideQuestType
    {
        None,
        GatherResource,
        AttackLocation,
        RescueSocial,
        RescueIntellectual,
        RescueMelee,
        RescueMedical,
        ReachLocation
    }
}
