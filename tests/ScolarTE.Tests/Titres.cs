using ScolarTE.Services;

namespace ScolarTE.Tests;

/// <summary>Un titre de DUPONT Léa (débiteur DUPONT Jean) créé par TitreService, comme les formulaires le font.</summary>
internal static class Titres
{
    public static long Creer(long etabId, string date, params decimal[] montants)
    {
        var t = new Titre { EtabId = etabId, DateCreation = date, EleveNom = "DUPONT", ElevePrenom = "Léa" };
        t.Debiteurs.Add(new TitreDebiteur { Nom = "DUPONT", Prenom = "Jean" });
        foreach (var m in montants)
            t.Creances.Add(new TitreCreance { Objet = "Restauration scolaire", Montant = m });
        return TitreService.Creer(t).id;
    }
}
