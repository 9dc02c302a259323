namespace ScolarTE.Services;

/// <summary>
/// Un TITRE EXÉCUTOIRE — la pièce qui réclame une dette liée à un élève à ses
/// débiteurs.
///
/// « Encaissé », « reste dû » et « taux de recouvrement » sont dérivés des
/// encaissements rapprochés.
/// </summary>
internal sealed class Titre
{
    /// <summary>
    /// The fields below are a snapshot taken when the title is created, not live links to the
    /// establishment.
    /// </summary>
    public long Id;
    public long? IdCreateur;
    public long EtabId;

    // --------------------------------------------------------- photo ---
    // Les mentions de l'établissement sont portées par le titre lui-même,
    // pour qu'un PDF puisse être réimprimé à l'identique.

    public string Reference = "";
    /// <summary>
    /// Stored as text. The PDF reformats it only if it matches one of the formats FormatDate
    /// accepts.
    /// </summary>
    public string DateCreation = "";
    public string Statut = "Émis";

    public string ExerciceOrigine = "";
    public string Imputation = "";          // imputation budgétaire

    // Établissement
    public string EtabNumeroOpale = "";
    public string EtabIntitule = "";
    public string EtabAdresse = "";
    public string EtabCodePostal = "";
    public string EtabCommune = "";
    public string EtabTelephone = "";
    public string EtabEmail = "";

    // Signataires : ordonnateur et comptable public, lieu de signature
    public string EtabOrdNom = "";
    public string EtabOrdFonction = "";
    public string EtabCpNom = "";
    public string EtabCpFonction = "";
    public string EtabLieuSignature = "";

    // Comptable en charge du recouvrement
    public string EtabRecNom = "";
    public string EtabRecService = "";
    public string EtabRecAdresse = "";
    public string EtabRecCodePostal = "";
    public string EtabRecCommune = "";
    public string EtabRecTelephone = "";
    public string EtabRecEmail = "";

    // Moyens de règlement
    public string EtabRegOrdreCheque = "";
    public string EtabRegIntituleCompte = "";
    public string EtabRegIban = "";
    public string EtabRegBic = "";
    public string EtabRegCaisse = "";

    // --------------------------------------------------------- débiteur ---

    public string EleveIdTiers = "";
    public string EleveNom = "";
    public string ElevePrenom = "";

    /// <summary>
    /// With an empty first name, Trim removes the trailing space, and the result is "" when both
    /// parts are empty.
    /// </summary>
    public string EleveNomComplet => $"{EleveNom} {ElevePrenom}".Trim();

    public List<TitreDebiteur> Debiteurs { get; } = new();

    /// <summary>La dette, ligne par ligne.</summary>
    public List<TitreCreance> Creances { get; } = new();

    /// <summary>Les encaissements rapprochés — « encaissé » est un total DÉRIVÉ.</summary>
    public List<TitreEncaissement> Encaissements { get; } = new();

    /// <summary>
    /// Total, Encaisse and Reste are recomputed on every read and never stored.
    /// </summary>
    public decimal Total => Creances.Sum(c => c.Montant);
    public decimal Encaisse => Encaissements.Sum(e => e.Montant);
    /// <summary>
    /// Becomes negative if the amounts collected exceed the claims.
    /// </summary>
    public decimal Reste => Total - Encaisse;
    /// <summary>
    /// The rate is a percentage rounded with decimal banker's rounding, for example 50 out of 150
    /// gives 33. It is 0 when the total is zero or negative and can exceed 100.
    /// </summary>
    public int TauxRecouvrement => Total > 0
        ? (int)Math.Round(Encaisse * 100 / Total)
        : 0;
}
