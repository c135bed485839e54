/*
 * Builds the mapping that turns an electronic invoice XML document into database tables, returned
 * as one IBuildable. Small detail tables (fiscal IDs, contacts, party data, addresses, discounts,
 * article codes) are declared first. They are then merged, each with a label and a relative XPath,
 * into larger tables, so the XPaths chain from the outer merge point inward. The lines, VAT
 * summary and payment tables hang off FPA_FATTURE through ID_FATTURA, and FATTURE_HEADER is joined
 * to that table in the final step. Because these are locals, each table has to be declared before
 * any later table merges or references it.
 */
using System;
using System.Collections.Generic;
using XmlMapper.Model;
namespace XmlMapperFatturePa
{
	public static class FatturaPaTable
	{
		/// <summary>
		/// Builds a fresh set of Table objects on every call, so callers never share the result.
		/// Each entry in customRows becomes an extra FPA_FATTURE column whose default is the
		/// entry's value.
		/// </summary>
		public static IBuildable FatturaPa(IDictionary<string, string> customRows = null)
		{
			/* TABELLE DI DETTAGLIO */
			
			Table IDFISC = Table.Build("ID_FISCALE")
				.Column("ID_PAESE").SetXpath("/IdPaese").Table
				.Column("ID_CODICE").SetXpath("/IdCodice").Table;
			// Merged twice: into CEDENTI_PRESTATORI with all three columns, and into the header
			// under TRASM with FAX excluded.
			Table CONTATTI = Table.Build("CONTATTI")
				.Column("TELEFONO").SetXpath("/Telefono").Table
				.Column("FAX").SetXpath("/Fax").Table
				.Column("EMAIL").SetXpath("/Email").Table;
			// Generic party block that is merged five times in this method. CEDENTI_PRESTATORI
			// drops only NUM_LIC_GUIDA. CESS_COMMITTENTI and the header's RAPPR_FISC and S3_EM
			// merges drop the six names in CED_PREST_EXCLUSION. FATTURA_TRASPORTO drops five names
			// and keeps NUM_LIC_GUIDA.
			Table ANAG = Table.Build("ANAGRAFICHE")
				.Merge(IDFISC).SetXpath("/IdFiscaleIVA").Table
				.Column("CODICE_FISCALE").SetXpath("/CodiceFiscale").Table
				.Column("DENOMINAZIONE").SetXpath("/Anagrafica/Denominazione").Table
				.Column("NOME").SetXpath("/Anagrafica/Nome").Table
				.Column("COGNOME").SetXpath("/Anagrafica/Cognome").Table
				.Column("TITOLO").SetXpath("/Anagrafica/Titolo").Table
				.Column("COD_EORI").SetXpath("/Anagrafica/CodEORI").Table
				.Column("ALBO_PROF").SetXpath("/AlboProfessionale").Table
				.Column("PROV_ALBO").SetXpath("/ProvinciaAlbo").Table
				.Column("NUM_ISCR_ALBO").SetXpath("/NumeroIscrizioneAlbo").Table
				.Column("DATA_ISCR_ALBO", typeof(DateTime)).SetXpath("/DataIscrizioneAlbo").Table
				.Column("REG_FISC").SetXpath("/RegimeFiscale").Table
				.Column("NUM_LIC_GUIDA").SetXpath("/NumeroLicenzaGuida").Table;
			// Unlike ANAG, the name columns sit directly under the merge point with no /Anagrafica
			// step, and there is no CODICE_FISCALE column.
			Table ANAG_SEMPLICE = Table.Build("ANAGRAFICHE_SEMPLICE")
				.Merge(IDFISC).SetXpath("/IdFiscaleIVA").Table
				.Column("DENOMINAZIONE").SetXpath("/Denominazione").Table
				.Column("NOME").SetXpath("/Nome").Table
				.Column("COGNOME").SetXpath("/Cognome").Table;
			// The same address block is merged four times under different labels and XPaths: SEDE
			// and STABILE in both party tables, and IR in the transport table.
			Table ANAG_INDIRIZZO = Table.Build("INDIRIZZI")
				.Column("INDIRIZZO").SetXpath("/Indirizzo").Table
				.Column("NUMERO_CIVICO").SetXpath("/NumeroCivico").Table
				.Column("CAP").SetXpath("/CAP").Table
				.Column("COMUNE").SetXpath("/Comune").Table
				.Column("PROVINCIA").SetXpath("/Provincia").Table
				.Column("NAZIONE").SetXpath("/Nazione").Table;
			// ANAG is merged here with a null label, as in CESS_COMMITTENTI. This whole table is
			// in turn merged into the header under CED_PR, so its XPaths continue below
			// "/FatturaElettronicaHeader/CedentePrestatore".
			Table CED_PREST = Table.Build("CEDENTI_PRESTATORI")
				.Merge(ANAG,null).SetXpath("/DatiAnagrafici").Exclude("NUM_LIC_GUIDA").Table
				.Merge(ANAG_INDIRIZZO,"SEDE").SetXpath("/Sede").Table
				.Merge(ANAG_INDIRIZZO,"STABILE").SetXpath("/StabileOrganizzazione").Table
				.Column("UFFICIO_REA").SetXpath("/IscrizioneREA/Ufficio").Table
				.Column("NUMERO_REA").SetXpath("/IscrizioneREA/NumeroREA").Table
				.Column("CAP_SOC_REA", typeof(decimal)).SetXpath("/IscrizioneREA/CapitaleSociale").Table
				.Column("SOCIO_UNICO_REA").SetXpath("/IscrizioneREA/SocioUnico").Table
				.Column("STATO_LIQ_REA").SetXpath("/IscrizioneREA/StatoLiquidazione").Table
				.Merge(CONTATTI).SetXpath("/Contatti").Table
				.Column("RIF_AMMINISTRAZ").SetXpath("/RiferimentoAmministrazione").Table;
			// Shared by three merges: CESS_COMMITTENTI, and the header's RAPPR_FISC and S3_EM
			// blocks. Editing this list changes all three at once.
			string[] CED_PREST_EXCLUSION = new string[]{"ALBO_PROF","PROV_ALBO","NUM_ISCR_ALBO","DATA_ISCR_ALBO","REG_FISC","NUM_LIC_GUIDA"};
			Table CESS_COMMITT = Table.Build("CESS_COMMITTENTI")
				.Merge(ANAG,null).SetXpath("/DatiAnagrafici").Exclude(CED_PREST_EXCLUSION).Table
				.Merge(ANAG_INDIRIZZO,"SEDE").SetXpath("/Sede").Table
				.Merge(ANAG_INDIRIZZO,"STABILE").SetXpath("/StabileOrganizzazione").Table
				.Merge(ANAG_SEMPLICE,"RAPPR_FISC").SetXpath("/RappresentanteFiscale").Table;
			// The five exclusions are listed inline rather than taken from CED_PREST_EXCLUSION, so
			// this is the only ANAG merge that keeps NUM_LIC_GUIDA.
			Table FATT_TRASP = Table.Build("FATTURA_TRASPORTO")
				.Merge(ANAG,"VETT").SetXpath("/DatiAnagraficiVettore").Exclude("ALBO_PROF","PROV_ALBO","NUM_ISCR_ALBO","DATA_ISCR_ALBO","REG_FISC").Table
				.Column("MEZZO").SetXpath("/MezzoTrasporto").Table
				.Column("CAUSALE").SetXpath("/CausaleTrasporto").Table
				.Column("NUM_COLLI", typeof(decimal)).SetXpath("/NumeroColli").Table
				.Column("DESCRIZIONE").SetXpath("/Descrizione").Table
				.Column("U_MIS_PESO").SetXpath("/UnitaMisuraPeso").Table
				.Column("PESO_LORDO", typeof(decimal)).SetXpath("/PesoLordo").Table
				.Column("PESO_NETTO", typeof(decimal)).SetXpath("/PesoNetto").Table
				.Column("DATAORA_RITIRO", typeof(DateTime)).SetXpath("/DataOraRitiro").Table
				.Column("DATA_INIZIO", typeof(DateTime)).SetXpath("/DataInizioTrasporto").Table
				.Column("TIPO_RESA").SetXpath("/TipoResa").Table
				.Merge(ANAG_INDIRIZZO,"IR").SetXpath("/IndirizzoResa").Table
				.Column("DATAORA_CONSEGNA", typeof(DateTime)).SetXpath("/DataOraConsegna").Table;
			// Merged once into FPA_FATTURE under CASSA, right after the CASSA_OK interval check on
			// the same XPath.
			Table CASSE = Table.Build("CASSE_PREVIDENZIALI")
				.Column("TIPO").SetXpath("/TipoCassa").Table
				.Column("ALIQUOTA", typeof(decimal)).SetXpath("/AlCassa").Table
				.Column("IMP_CONTRIB", typeof(decimal)).SetXpath("/ImportoContributoCassa").Table
				.Column("IMPONIBILE", typeof(decimal)).SetXpath("/ImponibileCassa").Table
				.Column("ALIQUOTA_IVA", typeof(decimal)).SetXpath("/AliquotaIVA").Table
				.Column("RITENUTA").SetXpath("/Ritenuta").Table
				.Column("NATURA").SetXpath("/Natura").Table
				.Column("RIF_AMM").SetXpath("/RiferimentoAmministrazione").Table;
			// Merged twice under the label SCONTO, once per invoice line and once per document.
			// Each merge is preceded by a SCONTO_OK check on the same XPath.
			Table SCONTI = Table.Build("SCONTI_MAGGIORAZIONE")
				.Column("TIPO").SetXpath("/Tipo").Table
				.Column("PERCENTUALE", typeof(decimal)).SetXpath("/Percentuale").Table
				.Column("IMPORTO", typeof(decimal)).SetXpath("/Importo").Table;
			Table CODICE = Table.Build("CODICI_ARTICOLO")
				.Column("TIPO").SetXpath("/CodiceTipo").Table
				.Column("VALORE").SetXpath("/CodiceValore").Table;
			// Merged into the line table under GEST with a count of 5.
			Table LINEE_DETTAGLIO = Table.Build("FATTURA_LINEE_DETT")
				.Column("TIPO_DATO").SetXpath("/TipoDato").Table
				.Column("RIF_TESTO").SetXpath("/RiferimentoTesto").Table
				.Column("RIF_NUMERO", typeof(decimal)).SetXpath("/RiferimentoNumero").Table
				.Column("RIF_DATA", typeof(DateTime)).SetXpath("/RiferimentoData").Table;
			
			/* TABELLE FPA_ */
			
			Table LINEE = Table.Build("FPA_FATTURA_LINEE");
			// The key is added in its own statement before the column chain. The chain that
			// follows ends without .Table and its result is not kept, but LINEE still refers to
			// the table being built.
			LINEE.AutoincrementKey("ID_FATTURA_LINEA");		
			// Each IntervalCheck comes right before the column or merge with the same XPath, and
			// the numbers move together. COD_ART_OK has max 3 and CODICE is merged with count 3.
			// GEST_OK has max 5 and LINEE_DETTAGLIO is merged with count 5. SCONTO_OK and its
			// merge give no number. Keep each pair in step when editing.
			LINEE.Column("NUMERO_LINEA", typeof(decimal)).SetXpath("/NumeroLinea").Table
				.Column("TIPO_CESS_PREST").SetXpath("/TipoCessionePrestazione").Table
				.IntervalCheck("COD_ART_OK").SetMax(3).SetXpath("/CodiceArticolo").Table
				.Merge(CODICE,"COD_ART",3).SetXpath("/CodiceArticolo").Table
				.Column("DESCRIZIONE").SetXpath("/Descrizione").Table
				.Column("QUANTITA", typeof(decimal)).SetXpath("/Quantita").Table
				.Column("UNITA_MISURA").SetXpath("/UnitaMisura").Table
				.Column("DATA_INIZ_PER", typeof(DateTime)).SetXpath("/DataInizioPeriodo").Table
				.Column("DATA_FINE_PER", typeof(DateTime)).SetXpath("/DataFinePeriodo").Table
				.Column("PREZZO_UNITARIO", typeof(decimal)).SetXpath("/PrezzoUnitario").Table
				.IntervalCheck("SCONTO_OK").SetXpath("/ScontoMaggiorazione").Table
				.Merge(SCONTI,"SCONTO").SetXpath("/ScontoMaggiorazione").Table
				.Column("PREZZO_TOTALE", typeof(decimal)).SetXpath("/PrezzoTotale").Table
				.Column("ALIQ_IVA", typeof(decimal)).SetXpath("/AliquotaIVA").Table
				.Column("RITENUTA").SetXpath("/Ritenuta").Table
				.Column("NATURA").SetXpath("/Natura").Table
				.Column("RIF_AMM").SetXpath("/RiferimentoAmministrazione").Table
				.IntervalCheck("GEST_OK").SetMax(5).SetXpath("/AltriDatiGestionali").Table
				.Merge(LINEE_DETTAGLIO,"GEST",5).SetXpath("/AltriDatiGestionali");
			// This is the only table here that names a sequence for its key. Chaining .Table after
			// SetSequence returns to the table, so the key can be set inline.
			Table RIEPILOGHI = Table.Build("FPA_FATTURA_RIEPILOGO_LINEE")
				.AutoincrementKey("ID_FATTURA_RIEPILOGO").SetSequence("FPA_FATTURA_RIEP_LINEE_SEQ").Table
				.Column("ALIQ_IVA", typeof(decimal)).SetXpath("/AliquotaIVA").Table
				.Column("NATURA").SetXpath("/Natura").Table
				.Column("SPESE_ACCESS", typeof(decimal)).SetXpath("/SpeseAccessorie").Table
				.Column("ARROTONDAMENTO", typeof(decimal)).SetXpath("/Arrotondamento").Table
				.Column("IMPONIBILE", typeof(decimal)).SetXpath("/ImponibileImporto").Table
				.Column("IMPOSTA", typeof(decimal)).SetXpath("/Imposta").Table
				.Column("ESIGIBILITA_IVA").SetXpath("/EsigibilitaIVA").Table
				.Column("RIF_NORM").SetXpath("/RiferimentoNormativo").Table;
			// Has one column and is used only as the first table of the ReverseMerge with
			// FPA_PAGAMENTI.
			Table PAG_CONDIZ = Table.Build("PAGAMENTO_CONDIZ")
				.Column("CONDIZIONI").SetXpath("/CondizioniPagamento").Table;
			Table PAGAMENTI = Table.Build("FPA_PAGAMENTI");
			PAGAMENTI.AutoincrementKey("ID_PAGAMENTO");
			// These XPaths are relative to "/DettaglioPagamento", the path set on the
			// ReverseMerge. The conditions column in PAG_CONDIZ resolves under "/DatiPagamento"
			// instead.
			PAGAMENTI.Column("BENEFICIARIO").SetXpath("/Beneficiario").Table
				.Column("MODALITA").SetXpath("/ModalitaPagamento").Table
				.Column("DATA_RIF_TERMINI", typeof(DateTime)).SetXpath("/DataRiferimentoTerminiPagamento").Table
				.Column("GIORNI_TERMINI", typeof(decimal)).SetXpath("/GiorniTerminiPagamento").Table
				.Column("DATA_SCADENZA", typeof(DateTime)).SetXpath("/DataScadenzaPagamento").Table
				.Column("IMPORTO", typeof(decimal)).SetXpath("/ImportoPagamento").Table
				.Column("IST_FINANZIARIO").SetXpath("/IstitutoFinanziario").Table
				.Column("IBAN").SetXpath("/IBAN").Table
				.Column("ABI").SetXpath("/ABI").Table
				.Column("CAB").SetXpath("/CAB").Table
				.Column("BIC").SetXpath("/BIC").Table
				.Column("SCONTO_PAG_ANTICIP", typeof(decimal)).SetXpath("/ScontoPagamentoAnticipato").Table
				.Column("DATA_LIM_PAG_ANTICIP", typeof(DateTime)).SetXpath("/DataLimitePagamentoAnticipato").Table
				.Column("PENALITA_PAG_RITARD", typeof(decimal)).SetXpath("/PenalitaPagamentiRitardati").Table
				.Column("DATA_DECORR_PENALE", typeof(DateTime)).SetXpath("/DataDecorrenzaPenale").Table
				.Column("CODICE").SetXpath("/CodicePagamento");
			
			/* TABELLE PRINCIPALI */
			
			Table HEADER = Table.Build("FATTURE_HEADER")
				.Merge(IDFISC,"TRASM").SetXpath("/FatturaElettronicaHeader/DatiTrasmissione/IdTrasmittente").Table
				.Column("PROGR_INVIO").SetXpath("/FatturaElettronicaHeader/DatiTrasmissione/ProgressivoInvio").Table
				.Column("FORMATO_TRASM").SetXpath("/FatturaElettronicaHeader/DatiTrasmissione/FormatoTrasmissione").Table
				.Column("COD_DESTINATARIO").SetXpath("/FatturaElettronicaHeader/DatiTrasmissione/CodiceDestinatario").Table
				.Merge(CONTATTI,"TRASM").Exclude("FAX").SetXpath("/FatturaElettronicaHeader/DatiTrasmissione/ContattiTrasmittente").Table
				.Column("PEC_DESTINATARIO").SetXpath("/FatturaElettronicaHeader/DatiTrasmissione/PECDestinatario").Table
				.Merge(CED_PREST,"CED_PR").SetXpath("/FatturaElettronicaHeader/CedentePrestatore").Table
				.Merge(ANAG,"RAPPR_FISC").Exclude(CED_PREST_EXCLUSION).SetXpath("/FatturaElettronicaHeader/RappresentanteFiscale/DatiAnagrafici").Table
				.Merge(CESS_COMMITT,"C_CM").SetXpath("/FatturaElettronicaHeader/CessionarioCommittente").Table
				.Merge(ANAG,"S3_EM").Exclude(CED_PREST_EXCLUSION).SetXpath("/FatturaElettronicaHeader/TerzoIntermediarioOSoggettoEmittente/DatiAnagrafici").Table
				.Column("SOGGETTO_EMITTENTE").SetXpath("/FatturaElettronicaHeader/SoggettoEmittente").Table;
			Table LINEA = Table.Build("FPA_FATTURE");
			// ID_FATTURA is also the column name passed to both ForeignKey calls and to the
			// ReverseMerge below. Those calls tie FPA_FATTURE_LINEE, FPA_FATTURA_RIEPILOGO_LINEE
			// and FPA_PAGAMENTI to this key, so renaming it means changing all four places.
			LINEA.AutoincrementKey("ID_FATTURA");
			// The first four columns are filled from reference values rather than XML. Note that
			// NOME_FILE reads the reference named NOME_FILE_ID. Further down, PRESENZA_ALLEGATI
			// checks "/Allegati" with min 1 and max -1. CAUSALE is preceded by its own CAUSALE_OK
			// check and is given multiplicity 1.
			LINEA.Column("ID_FILE", typeof(decimal)).SetReferenceValue("ID_FILE").Table
				.Column("DATA_FILE", typeof(DateTime)).SetReferenceValue("DATA_FILE").Table
				.Column("NOME_FILE").SetReferenceValue("NOME_FILE_ID").Table
				.Column("OPERATORE").SetReferenceValue("OPERATORE").Table
				.IntervalCheck("PRESENZA_ALLEGATI").SetMin(1).SetMax(-1).SetXpath("/Allegati").Table
				.Column("TIPO_DOCUMENTO").SetXpath("/DatiGenerali/DatiGeneraliDocumento/TipoDocumento").Table
				.Column("DIVISA").SetXpath("/DatiGenerali/DatiGeneraliDocumento/Divisa").Table
				.Column("DATA_FATTURA", typeof(DateTime)).SetXpath("/DatiGenerali/DatiGeneraliDocumento/Data").Table
				.Column("NUMERO").SetXpath("/DatiGenerali/DatiGeneraliDocumento/Numero").Table
				.Column("TIPO_RITENUTA").SetXpath("/DatiGenerali/DatiGeneraliDocumento/DatiRitenuta/TipoRitenuta").Table
				.Column("IMP_RITENUTA", typeof(decimal)).SetXpath("/DatiGenerali/DatiGeneraliDocumento/DatiRitenuta/ImportoRitenuta").Table
				.Column("ALIQ_RITENUTA", typeof(decimal)).SetXpath("/DatiGenerali/DatiGeneraliDocumento/DatiRitenuta/AliquotaRitenuta").Table
				.Column("CAUS_PAG_RITENUTA").SetXpath("/DatiGenerali/DatiGeneraliDocumento/DatiRitenuta/CausalePagamento").Table
				.Column("BOLLO_VIRT").SetXpath("/DatiGenerali/DatiGeneraliDocumento/DatiBollo/BolloVirtuale").Table
				.Column("IMPORTO_BOLLO", typeof(decimal)).SetXpath("/DatiGenerali/DatiGeneraliDocumento/DatiBollo/ImportoBollo").Table
				.IntervalCheck("CASSA_OK").SetXpath("/DatiGenerali/DatiGeneraliDocumento/DatiCassaPrevidenziale").Table
				.Merge(CASSE,"CASSA").SetXpath("/DatiGenerali/DatiGeneraliDocumento/DatiCassaPrevidenziale").Table
				.IntervalCheck("SCONTO_OK").SetXpath("/DatiGenerali/DatiGeneraliDocumento/ScontoMaggiorazione").Table
				.Merge(SCONTI,"SCONTO").SetXpath("/DatiGenerali/DatiGeneraliDocumento/ScontoMaggiorazione").Table
				.Column("IMPORTO_TOT_DOC", typeof(decimal)).SetXpath("/DatiGenerali/DatiGeneraliDocumento/ImportoTotaleDocumento").Table
				.Column("ARROTONDAMENTO", typeof(decimal)).SetXpath("/DatiGenerali/DatiGeneraliDocumento/Arrotondamento").Table
				.IntervalCheck("CAUSALE_OK").SetXpath("/DatiGenerali/DatiGeneraliDocumento/Causale").Table
				.Column("CAUSALE").SetMultiplicity(1).SetXpath("/DatiGenerali/DatiGeneraliDocumento/Causale").Table
				.Column("ART_73").SetXpath("/DatiGenerali/DatiGeneraliDocumento/Art73").Table
				.Merge(FATT_TRASP,"TRASP").SetXpath("/DatiGenerali/DatiTrasporto").Table
				.Column("NUMERO_FATT_PRINC").SetXpath("/DatiGenerali/FatturaPrincipale/NumeroFatturaPrincipale").Table
				.Column("DATA_FATT_PRINC", typeof(DateTime)).SetXpath("/DatiGenerali/FatturaPrincipale/DataFatturaPrincipale").Table
				.ForeignKey(LINEE,"ID_FATTURA").SetXpath("/DatiBeniServizi/DettaglioLinee").Table
				.ForeignKey(RIEPILOGHI,"ID_FATTURA").SetXpath("/DatiBeniServizi/DatiRiepilogo").Table
				.Column("DATA_VEICOLI", typeof(DateTime)).SetXpath("/DatiVeicoli/Data").Table
				.Column("TOT_PERCORSO").SetXpath("/DatiVeicoli/TotalePercorso").Table
				.ReverseMerge(PAG_CONDIZ,PAGAMENTI,"ID_FATTURA").SetXpathToMerge("/DatiPagamento").SetXpath("/DettaglioPagamento");
			// Added after the chain, so STATO comes after the payment ReverseMerge. Like the file
			// columns above, it takes its value from a reference, here named STATO.
			LINEA.Column("STATO").SetReferenceValue("STATO");
			// A null dictionary skips this block, and an empty one adds no columns either.
			if(customRows != null)
			{
				foreach(KeyValuePair<string,string> customRow in customRows)
				{
					// The key becomes the column name and the value its default. These columns are
					// added after STATO, in the dictionary's enumeration order.
					LINEA.Column(customRow.Key).SetDefaultValue(customRow.Value);
				}
			}
			// Joins the header table to FPA_FATTURE. The header resolves against the root element,
			// which is matched with local-name(), so any namespace or prefix on FatturaElettronica
			// still matches. FPA_FATTURE resolves under "/FatturaElettronicaBody", which is why
			// its own XPaths start at "/DatiGenerali", "/DatiBeniServizi" and so on.
			return Table
				.ReverseMergeBuild(HEADER,LINEA)
				.SetXpathToMerge("/*[local-name() = 'FatturaElettronica']")
				.SetXpath("/FatturaElettronicaBody");
		}
	}
}
