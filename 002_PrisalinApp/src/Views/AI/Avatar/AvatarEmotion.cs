/*
 * Six values, implicitly numbered 0 for Neutral through 5 for Surprised.
 */
namespace Prisalin.App.Views.AI.Avatar
{
    /// <summary>The presenter animation states.</summary>
    public enum AvatarEmotion
    {
        Neutral,
        Listening,
        Thinking,
        Happy,
        Sad,
        Surprised,
    }
}
