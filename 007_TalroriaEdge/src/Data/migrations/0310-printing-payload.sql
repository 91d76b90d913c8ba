-- Printing: the columns the document print payload reads (TemplatePayload.BuildAsync and the
-- company block, statement and outstanding-balance prints) that no earlier migration adds.

-- Company block (TemplatePayload.CompanyBlockAsync / ApplyCompanyImagesAsync). The address is the JSON object the
-- company settings write (line1, city, emirate, country, phone, email, website); a plain text address already
-- stored becomes its line1.
DO $$
BEGIN
  IF (SELECT data_type FROM information_schema.columns
      WHERE table_schema = current_schema() AND table_name = 'company' AND column_name = 'address') = 'text' THEN
    ALTER TABLE company ALTER COLUMN address TYPE jsonb USING
      CASE WHEN address IS NULL OR btrim(address) = '' THEN NULL
           WHEN left(btrim(address), 1) = '{' THEN address::jsonb
           ELSE jsonb_build_object('line1', address) END;
  END IF;
END $$;
ALTER TABLE company ADD COLUMN IF NOT EXISTS name_ar text;
ALTER TABLE company ADD COLUMN IF NOT EXISTS legal_name text;
ALTER TABLE company ADD COLUMN IF NOT EXISTS bank_details text;
ALTER TABLE company ADD COLUMN IF NOT EXISTS logo bytea;
ALTER TABLE company ADD COLUMN IF NOT EXISTS logo_mime text;
ALTER TABLE company ADD COLUMN IF NOT EXISTS header_image bytea;
ALTER TABLE company ADD COLUMN IF NOT EXISTS header_image_mime text;
ALTER TABLE company ADD COLUMN IF NOT EXISTS footer_image bytea;
ALTER TABLE company ADD COLUMN IF NOT EXISTS footer_image_mime text;
ALTER TABLE company ADD COLUMN IF NOT EXISTS stamp bytea;
ALTER TABLE company ADD COLUMN IF NOT EXISTS stamp_mime text;
ALTER TABLE company ADD COLUMN IF NOT EXISTS signature bytea;
ALTER TABLE company ADD COLUMN IF NOT EXISTS signature_mime text;

-- The bank line of the document currency (CustomerBankAccounts).
CREATE TABLE IF NOT EXISTS bank_account (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE bank_account ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE bank_account ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE bank_account ADD COLUMN IF NOT EXISTS bank text;
ALTER TABLE bank_account ADD COLUMN IF NOT EXISTS branch_name text;
ALTER TABLE bank_account ADD COLUMN IF NOT EXISTS iban text;
ALTER TABLE bank_account ADD COLUMN IF NOT EXISTS swift text;
ALTER TABLE bank_account ADD COLUMN IF NOT EXISTS currency text;
ALTER TABLE bank_account ADD COLUMN IF NOT EXISTS print_order integer;
ALTER TABLE bank_account ADD COLUMN IF NOT EXISTS print_label text;
ALTER TABLE bank_account ADD COLUMN IF NOT EXISTS show_on_customer_documents boolean NOT NULL DEFAULT false;
ALTER TABLE bank_account ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;

-- Amount in words (the currency's unit names).
ALTER TABLE currency ADD COLUMN IF NOT EXISTS unit_name text;
ALTER TABLE currency ADD COLUMN IF NOT EXISTS unit_name_plural text;
ALTER TABLE currency ADD COLUMN IF NOT EXISTS unit_name_ar text;
ALTER TABLE currency ADD COLUMN IF NOT EXISTS subunit_name text;
ALTER TABLE currency ADD COLUMN IF NOT EXISTS subunit_name_plural text;
ALTER TABLE currency ADD COLUMN IF NOT EXISTS subunit_name_ar text;
ALTER TABLE currency ADD COLUMN IF NOT EXISTS subunit_ratio integer;

-- Whether line discounts print, per party (PrintDiscountPolicy.ResolveForDocAsync).
ALTER TABLE party ADD COLUMN IF NOT EXISTS print_discount text;
-- The document's manual reference (the print's doc.manualRef, the party statement's reference column).
ALTER TABLE doc ADD COLUMN IF NOT EXISTS manual_ref text;
-- The insurance block of an insured job's invoice (GarageInsurancePrint.BlockAsync).
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS lpo_date date;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS police_report_no text;
-- The party block of a print and the statement's party head (StatementPayload): the party master's particulars;
-- the address is the JSON object the party screens write (line1, city, emirate, country).
ALTER TABLE party ADD COLUMN IF NOT EXISTS legal_name text;
ALTER TABLE party ADD COLUMN IF NOT EXISTS email text;
ALTER TABLE party ADD COLUMN IF NOT EXISTS contact_person text;
ALTER TABLE party ADD COLUMN IF NOT EXISTS po_box text;
ALTER TABLE party ADD COLUMN IF NOT EXISTS address jsonb;
