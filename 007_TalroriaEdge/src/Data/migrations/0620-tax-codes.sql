-- The tax codes the code names: SR5, the standard-rated 5% code (the garage seeder's items and the
-- card-settlement fee VAT use it), IMPORT and IMPORT-ADJ for import VAT on VAT201 boxes 6 and 7 with
-- the recoverable input in box 10 (VatApi), and RCM-ELEC, the reverse-charge code RcmApi falls back
-- to (box 3 / box 10). The reverse-charge codes carry the VAT Output and VAT Input ledgers their
-- self-assessed postings use (GlMapper: account types VatOutput and VatInput). A code already present is left alone.
INSERT INTO tax_code (code, name, name_ar, rate, kind, vat_box_sale, vat_box_purchase, is_active, output_account, input_account)
SELECT t.code, t.name, t.name_ar, t.rate, t.kind, t.box_sale, t.box_purchase, true,
       (SELECT a.id FROM account a WHERE a.account_type = t.output_type AND NOT a.is_group AND NOT a.is_deleted ORDER BY a.code LIMIT 1),
       (SELECT a.id FROM account a WHERE a.account_type = t.input_type AND NOT a.is_group AND NOT a.is_deleted ORDER BY a.code LIMIT 1)
FROM (VALUES
  ('SR5', 'Standard rated 5%', 'خاضع للنسبة الأساسية 5%', 5.000, 'SR', 1::smallint, 9::smallint, NULL, NULL),
  ('IMPORT', 'Import VAT 5%', 'ضريبة الاستيراد 5%', 5.000, 'RCM', 6::smallint, 10::smallint, 'VatOutput', 'VatInput'),
  ('IMPORT-ADJ', 'Import VAT adjustment 5%', 'تعديلات ضريبة الاستيراد 5%', 5.000, 'RCM', 7::smallint, 10::smallint, 'VatOutput', 'VatInput'),
  ('RCM-ELEC', 'Reverse charge - electronic devices 5%', 'احتساب عكسي - الأجهزة الإلكترونية 5%', 5.000, 'RCM', 3::smallint, 10::smallint, 'VatOutput', 'VatInput')
) AS t(code, name, name_ar, rate, kind, box_sale, box_purchase, output_type, input_type)
WHERE NOT EXISTS (SELECT 1 FROM tax_code x WHERE x.code = t.code AND NOT x.is_deleted);
