/// <summary>
/// A track that plays media on a media effector. Its curves are made fresh on every request and
/// never kept in a clip's curve cache.
/// </summary>
public abstract class MediaAnimationTrack : BotAnimationTrack
{
}
