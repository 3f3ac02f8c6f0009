namespace QuaroRel.Services;

/// <summary>
/// Support and purchase link targets for the product.
/// </summary>
public interface ISupportInfo
{
    /// <summary>
    /// Support address that MailtoUri is addressed to.
    /// </summary>
    string Email { get; }

    /// <summary>
    /// Null when the product has no website to link.
    /// </summary>
    string? Website { get; }

    /// <summary>The "Upgrade" prompt's target.</summary>
    string PurchaseUrl { get; }

    /// <summary>The "Renew" prompt's target.</summary>
    string RenewalUrl { get; }

    /// <summary>mailto: link addressed to this product's support.</summary>
    string MailtoUri { get; }
}
