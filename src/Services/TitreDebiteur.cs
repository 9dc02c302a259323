namespace ScolarTE.Services;

/// <summary>
/// Un DÉBITEUR d'un titre exécutoire. Un titre peut en compter plusieurs,
/// tenus solidairement de la dette.
/// </summary>
internal sealed class TitreDebiteur
{
    public long Id;
    public long IdTitre;
    /// <summary>
    /// LignesDebiteurs uses list order, not this value, to pick the first debtor.
    /// </summary>
    public int Ordre;      // rang du débiteur sur le titre

    // ------------------------------------------ identité et adresse ---

    public string IdTiers = "";
    public string Civilite = "";
    public string Nom = "";
    public string Prenom = "";
    public string Adresse1 = "";
    public string Adresse2 = "";
    public string Adresse3 = "";
    public string CodePostal = "";
    public string Ville = "";

    /// <summary>
    /// Civilite is not included. The result is "" when both name and first name are empty.
    /// </summary>
    public string NomComplet => $"{Nom} {Prenom}".Trim();
}
