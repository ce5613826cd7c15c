namespace IdleOnDuty;

/// <summary>A blank placeholder where the brand logo goes; there is no logo art.</summary>
internal sealed class BrandLogo : Control
{
}
