-- One company-wide numbering series for each document type a job numbers (every type the posting
-- engine, the advance tax documents, opening stock, production and the garage estimate-first flow
-- draw a number for), in the form the code's own bootstrap writes (PostingEngine.EnsureAssetSeriesAsync):
-- prefix "<type>-" (the garage estimate "EST-"), five digits, starting at 1, restarting each fiscal
-- year. The garage's own series (JC, AWV, GP, GCL, GQC, ASSET_VEH) and the master-code series stay with
-- the garage seeders and Settings ▸ Numbering. A type that already has a company-wide series is left alone.
INSERT INTO numbering_series (company_id, branch_id, doc_type, prefix, pad, next_no, fiscal_reset, period_kind)
SELECT c.id, NULL, t.doc_type, COALESCE(t.prefix, t.doc_type || '-'), 5, 1, true, 'FY'
FROM company c
CROSS JOIN (VALUES
  ('SQ', NULL), ('SO', NULL), ('PFI', NULL), ('DN', NULL), ('SI', NULL), ('STI', NULL), ('SR', NULL), ('POS', NULL),
  ('PO', NULL), ('GRN', NULL), ('PI', NULL), ('PR', NULL), ('LCV', NULL), ('AP', NULL),
  ('RV', NULL), ('PV', NULL), ('JV', NULL), ('EXP', NULL), ('CONTRA', NULL), ('CN', NULL),
  ('ADR', NULL), ('ADP', NULL), ('ATI', NULL), ('ATP', NULL), ('ACN', NULL), ('ADN', NULL),
  ('STN', NULL), ('ADJ', NULL), ('OST', NULL), ('MFG', NULL), ('RECON', NULL), ('REPACK', NULL), ('IMR', NULL), ('WRJ', NULL), ('SE', NULL), ('CTU', NULL),
  ('AOB', NULL), ('DEP', NULL), ('ASD', NULL), ('YEC', NULL),
  ('GARAGE_EST', 'EST-')
) AS t(doc_type, prefix)
WHERE NOT c.is_deleted
  AND NOT EXISTS (SELECT 1 FROM numbering_series n
                  WHERE n.company_id = c.id AND n.doc_type = t.doc_type AND n.branch_id IS NULL AND NOT n.is_deleted);

-- A customer inserted without a code (the till's quick customer, PosCounterApi) takes what a customer saved
-- with a blank code takes (PartiesApi, MasterCodes.DocTypeForPartyKind): the kind CUSTOMER and the next
-- number of the company's customer series PARTY_CUS, laid out as DocNumbering.Format lays it out.
CREATE OR REPLACE FUNCTION talroria_party_customer_code() RETURNS trigger LANGUAGE plpgsql AS $$
DECLARE s record;
BEGIN
  NEW.kind := COALESCE(NEW.kind, 'CUSTOMER');
  UPDATE numbering_series SET next_no = next_no + 1
  WHERE company_id = NEW.company_id AND doc_type = 'PARTY_CUS' AND branch_id IS NULL AND NOT is_deleted
  RETURNING prefix, suffix, separator, pad, next_no - 1 AS no INTO s;
  IF FOUND THEN
    NEW.code := concat_ws(COALESCE(s.separator, ''), NULLIF(s.prefix, ''),
                          lpad(s.no::text, GREATEST(s.pad, length(s.no::text)), '0'), NULLIF(s.suffix, ''));
  END IF;
  RETURN NEW;
END $$;
DROP TRIGGER IF EXISTS trg_party_customer_code ON party;
CREATE TRIGGER trg_party_customer_code BEFORE INSERT ON party
  FOR EACH ROW WHEN (NEW.code IS NULL AND NEW.is_customer) EXECUTE FUNCTION talroria_party_customer_code();
