-- Api: columns the Api handlers' SQL reads and writes on tables that earlier migrations create (types as in
-- the table files beside this one), and the unique keys their ON CONFLICT clauses name. A unique key on a table
-- that may already hold duplicate rows is added only when the rows allow it (a warning otherwise).

-- The company and branch address/bank blocks are the JSON objects the settings handlers write (CompanyApi and
-- WarehousesApi bind them as ::jsonb, VatApi reads branch address->>'emirate'); plain text already stored becomes
-- a JSON string. fixed_asset.purchase_unit is the unit number the posting engine reads as an int, and
-- garage_booking.booking_no the running number GarageBookingsApi takes as max(booking_no) + 1 (an int in its rows).
DO $$
BEGIN
  IF (SELECT data_type FROM information_schema.columns
      WHERE table_schema = current_schema() AND table_name = 'company' AND column_name = 'bank_details') = 'text' THEN
    ALTER TABLE company ALTER COLUMN bank_details TYPE jsonb USING
      CASE WHEN bank_details IS NULL OR btrim(bank_details) = '' THEN NULL
           WHEN left(btrim(bank_details), 1) = '{' THEN bank_details::jsonb
           ELSE to_jsonb(bank_details) END;
  END IF;
  IF (SELECT data_type FROM information_schema.columns
      WHERE table_schema = current_schema() AND table_name = 'branch' AND column_name = 'address') = 'text' THEN
    ALTER TABLE branch ALTER COLUMN address TYPE jsonb USING
      CASE WHEN address IS NULL OR btrim(address) = '' THEN NULL
           WHEN left(btrim(address), 1) = '{' THEN address::jsonb
           ELSE jsonb_build_object('line1', address) END;
  END IF;
  IF (SELECT data_type FROM information_schema.columns
      WHERE table_schema = current_schema() AND table_name = 'fixed_asset' AND column_name = 'purchase_unit') = 'text' THEN
    ALTER TABLE fixed_asset ALTER COLUMN purchase_unit TYPE integer USING NULLIF(btrim(purchase_unit), '')::integer;
  END IF;
  IF (SELECT data_type FROM information_schema.columns
      WHERE table_schema = current_schema() AND table_name = 'garage_booking' AND column_name = 'booking_no') = 'text' THEN
    ALTER TABLE garage_booking ALTER COLUMN booking_no TYPE integer USING NULLIF(regexp_replace(booking_no, '\D', '', 'g'), '')::integer;
  END IF;
END $$;

-- account
ALTER TABLE account ADD COLUMN IF NOT EXISTS currency text;

-- approval_action
ALTER TABLE approval_action ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;

-- approval_criterion
ALTER TABLE approval_criterion ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE approval_criterion ADD COLUMN IF NOT EXISTS updated_by uuid;

-- approval_delegation
ALTER TABLE approval_delegation ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE approval_delegation ADD COLUMN IF NOT EXISTS doc_type text;

-- approval_level
ALTER TABLE approval_level ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE approval_level ADD COLUMN IF NOT EXISTS updated_by uuid;

-- approval_matrix
ALTER TABLE approval_matrix ADD COLUMN IF NOT EXISTS updated_by uuid;

-- asset_category
ALTER TABLE asset_category ADD COLUMN IF NOT EXISTS name_ar text;
ALTER TABLE asset_category ADD COLUMN IF NOT EXISTS updated_by uuid;

-- asset_ledger
ALTER TABLE asset_ledger ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq');

-- bank_account
ALTER TABLE bank_account ADD COLUMN IF NOT EXISTS updated_by uuid;

-- branch
ALTER TABLE branch ADD COLUMN IF NOT EXISTS default_warehouse_id uuid;
ALTER TABLE branch ADD COLUMN IF NOT EXISTS name_ar text;
ALTER TABLE branch ADD COLUMN IF NOT EXISTS trn_suffix text;
ALTER TABLE branch ADD COLUMN IF NOT EXISTS series_prefix text;

-- company
ALTER TABLE company ADD COLUMN IF NOT EXISTS tin text;
ALTER TABLE company ADD COLUMN IF NOT EXISTS peppol_participant_id text;
ALTER TABLE company ADD COLUMN IF NOT EXISTS endpoint_scheme_id text;
ALTER TABLE company ADD COLUMN IF NOT EXISTS print_header text;
ALTER TABLE company ADD COLUMN IF NOT EXISTS print_footer text;
ALTER TABLE company ADD COLUMN IF NOT EXISTS tax_identity jsonb;
ALTER TABLE company ADD COLUMN IF NOT EXISTS vat_filing_frequency text;
ALTER TABLE company ADD COLUMN IF NOT EXISTS vat_quarter_stagger integer;

-- cost_center
ALTER TABLE cost_center ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE cost_center ADD COLUMN IF NOT EXISTS parent_id uuid;
ALTER TABLE cost_center ADD COLUMN IF NOT EXISTS updated_by uuid;

-- currency
ALTER TABLE currency ADD COLUMN IF NOT EXISTS is_base boolean NOT NULL DEFAULT false;
ALTER TABLE currency ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE currency ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE currency ADD COLUMN IF NOT EXISTS name_ar text;
ALTER TABLE currency ADD COLUMN IF NOT EXISTS symbol text;
ALTER TABLE currency ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE currency ADD COLUMN IF NOT EXISTS symbol_position text;
ALTER TABLE currency ADD COLUMN IF NOT EXISTS rounding_step numeric DEFAULT 0;
ALTER TABLE currency ADD COLUMN IF NOT EXISTS denominations text;

-- designation
ALTER TABLE designation ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE designation ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE designation ADD COLUMN IF NOT EXISTS title_ar text;
ALTER TABLE designation ADD COLUMN IF NOT EXISTS department text;
ALTER TABLE designation ADD COLUMN IF NOT EXISTS department_id uuid;
ALTER TABLE designation ADD COLUMN IF NOT EXISTS grade text;
ALTER TABLE designation ADD COLUMN IF NOT EXISTS salary_min numeric DEFAULT 0;
ALTER TABLE designation ADD COLUMN IF NOT EXISTS salary_max numeric DEFAULT 0;
ALTER TABLE designation ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE designation ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE designation ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;

-- doc
ALTER TABLE doc ADD COLUMN IF NOT EXISTS created_by uuid;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS location text;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS expected_date date;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS approved_at timestamptz;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS approval_note text;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS supply_date date;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS rcm_applied boolean NOT NULL DEFAULT false;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS invoice_uuid uuid;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS garage_vehicle_plate_canonical text;

-- doc_line
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS expiry_date date;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS discount_rule_id uuid;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS rcm_taxable_value numeric DEFAULT 0;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS manual_cost numeric DEFAULT 0;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS hide_on_print boolean NOT NULL DEFAULT false;

-- doc_line_consumption
ALTER TABLE doc_line_consumption ADD COLUMN IF NOT EXISTS updated_at timestamptz NOT NULL DEFAULT now();

-- doc_payment
ALTER TABLE doc_payment ADD COLUMN IF NOT EXISTS ref_no text;
ALTER TABLE doc_payment ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq');
ALTER TABLE doc_payment ADD COLUMN IF NOT EXISTS bank_account_id uuid;

-- employee
ALTER TABLE employee ADD COLUMN IF NOT EXISTS department_id uuid;
ALTER TABLE employee ADD COLUMN IF NOT EXISTS mohre_person_code text;
ALTER TABLE employee ADD COLUMN IF NOT EXISTS emirates_id text;
ALTER TABLE employee ADD COLUMN IF NOT EXISTS emirates_id_expiry date;
ALTER TABLE employee ADD COLUMN IF NOT EXISTS passport_no text;
ALTER TABLE employee ADD COLUMN IF NOT EXISTS passport_expiry date;
ALTER TABLE employee ADD COLUMN IF NOT EXISTS visa_expiry date;
ALTER TABLE employee ADD COLUMN IF NOT EXISTS labour_card_expiry date;
ALTER TABLE employee ADD COLUMN IF NOT EXISTS iban text;
ALTER TABLE employee ADD COLUMN IF NOT EXISTS basic numeric DEFAULT 0;
ALTER TABLE employee ADD COLUMN IF NOT EXISTS allowances jsonb;
ALTER TABLE employee ADD COLUMN IF NOT EXISTS joined_on date;

-- exception_owner_rule
ALTER TABLE exception_owner_rule ADD COLUMN IF NOT EXISTS updated_by uuid;

-- field_access_rule
ALTER TABLE field_access_rule ADD COLUMN IF NOT EXISTS note text;

-- fiscal_year
ALTER TABLE fiscal_year ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE fiscal_year ADD COLUMN IF NOT EXISTS updated_at timestamptz NOT NULL DEFAULT now();

-- garage_booking
ALTER TABLE garage_booking ADD COLUMN IF NOT EXISTS customer_mobile text;
ALTER TABLE garage_booking ADD COLUMN IF NOT EXISTS complaint text;
ALTER TABLE garage_booking ADD COLUMN IF NOT EXISTS reminder_sent_at timestamptz;
ALTER TABLE garage_booking ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE garage_booking ADD COLUMN IF NOT EXISTS expected_minutes integer;
ALTER TABLE garage_booking ADD COLUMN IF NOT EXISTS vin text;
ALTER TABLE garage_booking ADD COLUMN IF NOT EXISTS bay text;
ALTER TABLE garage_booking ADD COLUMN IF NOT EXISTS source text;
ALTER TABLE garage_booking ADD COLUMN IF NOT EXISTS note text;
ALTER TABLE garage_booking ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq');

-- garage_customer_contact
ALTER TABLE garage_customer_contact ADD COLUMN IF NOT EXISTS sort_order integer;
ALTER TABLE garage_customer_contact ADD COLUMN IF NOT EXISTS email text;
ALTER TABLE garage_customer_contact ADD COLUMN IF NOT EXISTS is_whatsapp boolean NOT NULL DEFAULT false;
ALTER TABLE garage_customer_contact ADD COLUMN IF NOT EXISTS created_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE garage_customer_contact ADD COLUMN IF NOT EXISTS updated_by uuid;

-- garage_estimate_revision
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS estimate_text text;

-- garage_import_batch
ALTER TABLE garage_import_batch ADD COLUMN IF NOT EXISTS checked_by uuid;

-- garage_insurance_claim
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS notes text;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS updated_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS insurer_name text;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS responsibility text;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS garage_job_no text;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS sler text;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS vehicle_plate_canonical text;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS vehicle_odo_entering_km numeric DEFAULT 0;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS vehicle_odo_leaving_km numeric DEFAULT 0;

-- garage_job_estimate_text
ALTER TABLE garage_job_estimate_text ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq');

-- garage_job_line_payer
ALTER TABLE garage_job_line_payer ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE garage_job_line_payer ADD COLUMN IF NOT EXISTS source_line_id uuid;

-- garage_release
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS garage_vehicle_id uuid;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS released_to_phone text;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS reading_id uuid;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS fuel_level text;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS outstanding_amount numeric DEFAULT 0;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS unbilled_line_count integer;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS override_by uuid;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS override_reason_code text;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS override_reason text;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS checklist jsonb;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS note text;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS idempotency_key text;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS payload_hash text;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS updated_by uuid;

-- item
ALTER TABLE item ADD COLUMN IF NOT EXISTS image bytea;
ALTER TABLE item ADD COLUMN IF NOT EXISTS track_batch boolean NOT NULL DEFAULT false;
ALTER TABLE item ADD COLUMN IF NOT EXISTS track_expiry boolean NOT NULL DEFAULT false;
ALTER TABLE item ADD COLUMN IF NOT EXISTS sales_uom uuid;
ALTER TABLE item ADD COLUMN IF NOT EXISTS updated_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE item ADD COLUMN IF NOT EXISTS reorder_qty numeric DEFAULT 0;
ALTER TABLE item ADD COLUMN IF NOT EXISTS purchase_uom uuid;
ALTER TABLE item ADD COLUMN IF NOT EXISTS hs_code text;
ALTER TABLE item ADD COLUMN IF NOT EXISTS tax_category_code text;
ALTER TABLE item ADD COLUMN IF NOT EXISTS rcm_category_id uuid;
ALTER TABLE item ADD COLUMN IF NOT EXISTS rcm_excluded boolean NOT NULL DEFAULT false;
ALTER TABLE item ADD COLUMN IF NOT EXISTS created_by uuid;
ALTER TABLE item ADD COLUMN IF NOT EXISTS max_discount_pct numeric DEFAULT 0;
ALTER TABLE item ADD COLUMN IF NOT EXISTS min_margin_pct numeric DEFAULT 0;
ALTER TABLE item ADD COLUMN IF NOT EXISTS min_selling_price numeric DEFAULT 0;
ALTER TABLE item ADD COLUMN IF NOT EXISTS show_in_pos boolean NOT NULL DEFAULT false;
ALTER TABLE item ADD COLUMN IF NOT EXISTS max_commission_pct numeric DEFAULT 0;
ALTER TABLE item ADD COLUMN IF NOT EXISTS max_commission_amount numeric DEFAULT 0;
ALTER TABLE item ADD COLUMN IF NOT EXISTS long_description text;
ALTER TABLE item ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq');

-- item_alt_code
ALTER TABLE item_alt_code ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE item_alt_code ADD COLUMN IF NOT EXISTS supplier_id uuid;
ALTER TABLE item_alt_code ADD COLUMN IF NOT EXISTS label text;
ALTER TABLE item_alt_code ADD COLUMN IF NOT EXISTS updated_at timestamptz NOT NULL DEFAULT now();

-- item_barcode
ALTER TABLE item_barcode ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE item_barcode ADD COLUMN IF NOT EXISTS uom_id uuid;
ALTER TABLE item_barcode ADD COLUMN IF NOT EXISTS kind text;
ALTER TABLE item_barcode ADD COLUMN IF NOT EXISTS is_primary boolean NOT NULL DEFAULT false;
ALTER TABLE item_barcode ADD COLUMN IF NOT EXISTS updated_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE item_barcode ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq');

-- item_brand
ALTER TABLE item_brand ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE item_brand ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE item_brand ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE item_brand ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq');

-- item_group
ALTER TABLE item_group ADD COLUMN IF NOT EXISTS rcm_category_id uuid;
ALTER TABLE item_group ADD COLUMN IF NOT EXISTS show_in_pos boolean NOT NULL DEFAULT false;
ALTER TABLE item_group ADD COLUMN IF NOT EXISTS default_cogs_account uuid;
ALTER TABLE item_group ADD COLUMN IF NOT EXISTS default_inventory_account uuid;
ALTER TABLE item_group ADD COLUMN IF NOT EXISTS default_sales_account uuid;
ALTER TABLE item_group ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq');

-- notification
ALTER TABLE notification ADD COLUMN IF NOT EXISTS created_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE notification ADD COLUMN IF NOT EXISTS updated_by uuid;

-- numbering_series
ALTER TABLE numbering_series ADD COLUMN IF NOT EXISTS pattern text;

-- party
ALTER TABLE party ADD COLUMN IF NOT EXISTS price_list_id uuid;
ALTER TABLE party ADD COLUMN IF NOT EXISTS receivable_account uuid;
ALTER TABLE party ADD COLUMN IF NOT EXISTS payable_account uuid;
ALTER TABLE party ADD COLUMN IF NOT EXISTS tin text;
ALTER TABLE party ADD COLUMN IF NOT EXISTS peppol_participant_id text;
ALTER TABLE party ADD COLUMN IF NOT EXISTS endpoint_scheme_id text;
ALTER TABLE party ADD COLUMN IF NOT EXISTS payment_terms text;
ALTER TABLE party ADD COLUMN IF NOT EXISTS tax_treatment text;
ALTER TABLE party ADD COLUMN IF NOT EXISTS rcm_applicable boolean NOT NULL DEFAULT false;
ALTER TABLE party ADD COLUMN IF NOT EXISTS trade_license_no text;
ALTER TABLE party ADD COLUMN IF NOT EXISTS trade_license_expiry date;
ALTER TABLE party ADD COLUMN IF NOT EXISTS emirates_id text;
ALTER TABLE party ADD COLUMN IF NOT EXISTS emirates_id_expiry date;
ALTER TABLE party ADD COLUMN IF NOT EXISTS bank_details jsonb;
ALTER TABLE party ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq');
ALTER TABLE party ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE party ADD COLUMN IF NOT EXISTS is_customer boolean NOT NULL DEFAULT false;
ALTER TABLE party ADD COLUMN IF NOT EXISTS walk_in boolean NOT NULL DEFAULT false;
ALTER TABLE party ADD COLUMN IF NOT EXISTS created_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE party ADD COLUMN IF NOT EXISTS created_by uuid;
ALTER TABLE party ADD COLUMN IF NOT EXISTS is_dirty boolean NOT NULL DEFAULT false;
ALTER TABLE party ADD COLUMN IF NOT EXISTS updated_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE party ADD COLUMN IF NOT EXISTS is_used boolean NOT NULL DEFAULT false;
ALTER TABLE party ADD COLUMN IF NOT EXISTS parked_insurer_job_card_id uuid;

-- payment_mode
ALTER TABLE payment_mode ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE payment_mode ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE payment_mode ADD COLUMN IF NOT EXISTS name_ar text;
ALTER TABLE payment_mode ADD COLUMN IF NOT EXISTS opens_drawer boolean NOT NULL DEFAULT false;
ALTER TABLE payment_mode ADD COLUMN IF NOT EXISTS requires_ref boolean NOT NULL DEFAULT false;
ALTER TABLE payment_mode ADD COLUMN IF NOT EXISTS display_order integer;
ALTER TABLE payment_mode ADD COLUMN IF NOT EXISTS updated_by uuid;

-- pdc
ALTER TABLE pdc ADD COLUMN IF NOT EXISTS due_date date;
ALTER TABLE pdc ADD COLUMN IF NOT EXISTS doc_id uuid;
ALTER TABLE pdc ADD COLUMN IF NOT EXISTS clearance_doc_id uuid;
ALTER TABLE pdc ADD COLUMN IF NOT EXISTS cheque_no text;
ALTER TABLE pdc ADD COLUMN IF NOT EXISTS bank text;
ALTER TABLE pdc ADD COLUMN IF NOT EXISTS deposited_at timestamptz;
ALTER TABLE pdc ADD COLUMN IF NOT EXISTS cleared_at timestamptz;
ALTER TABLE pdc ADD COLUMN IF NOT EXISTS bounced_at timestamptz;
ALTER TABLE pdc ADD COLUMN IF NOT EXISTS bank_account_id uuid;
ALTER TABLE pdc ADD COLUMN IF NOT EXISTS notes text;
ALTER TABLE pdc ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE pdc ADD COLUMN IF NOT EXISTS cancelled_at timestamptz;

-- period_override
ALTER TABLE period_override ADD COLUMN IF NOT EXISTS created_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE period_override ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;

-- permission_change_log
ALTER TABLE permission_change_log ADD COLUMN IF NOT EXISTS changed_at timestamptz DEFAULT now();

-- price_list
ALTER TABLE price_list ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE price_list ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE price_list ADD COLUMN IF NOT EXISTS currency text;
ALTER TABLE price_list ADD COLUMN IF NOT EXISTS based_on_id uuid;
ALTER TABLE price_list ADD COLUMN IF NOT EXISTS valid_from date;
ALTER TABLE price_list ADD COLUMN IF NOT EXISTS valid_to date;
ALTER TABLE price_list ADD COLUMN IF NOT EXISTS based_on_pct numeric DEFAULT 0;
ALTER TABLE price_list ADD COLUMN IF NOT EXISTS updated_by uuid;

-- price_list_rate
ALTER TABLE price_list_rate ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq');

-- project_center
ALTER TABLE project_center ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE project_center ADD COLUMN IF NOT EXISTS parent_id uuid;
ALTER TABLE project_center ADD COLUMN IF NOT EXISTS updated_by uuid;

-- role
ALTER TABLE role ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;

-- serial_unit
ALTER TABLE serial_unit ADD COLUMN IF NOT EXISTS updated_at timestamptz NOT NULL DEFAULT now();

-- share_log
ALTER TABLE share_log ADD COLUMN IF NOT EXISTS event_type text;
ALTER TABLE share_log ADD COLUMN IF NOT EXISTS report_key text;
ALTER TABLE share_log ADD COLUMN IF NOT EXISTS to_address text;
ALTER TABLE share_log ADD COLUMN IF NOT EXISTS subject text;
ALTER TABLE share_log ADD COLUMN IF NOT EXISTS body text;
ALTER TABLE share_log ADD COLUMN IF NOT EXISTS attachment_path text;
ALTER TABLE share_log ADD COLUMN IF NOT EXISTS provider_msg_id text;
ALTER TABLE share_log ADD COLUMN IF NOT EXISTS error_text text;
ALTER TABLE share_log ADD COLUMN IF NOT EXISTS attempts integer NOT NULL DEFAULT 0;
ALTER TABLE share_log ADD COLUMN IF NOT EXISTS next_attempt_at timestamptz;

-- sync_outbox_receipt
ALTER TABLE sync_outbox_receipt ADD COLUMN IF NOT EXISTS received_at timestamptz;

-- tax_code
ALTER TABLE tax_code ADD COLUMN IF NOT EXISTS input_account uuid;
ALTER TABLE tax_code ADD COLUMN IF NOT EXISTS name_ar text;
ALTER TABLE tax_code ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq');
ALTER TABLE tax_code ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE tax_code ADD COLUMN IF NOT EXISTS tax_category_code text;

-- territory
ALTER TABLE territory ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE territory ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE territory ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE territory ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE territory ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;

-- uom
ALTER TABLE uom ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE uom ADD COLUMN IF NOT EXISTS allow_decimals boolean NOT NULL DEFAULT false;
ALTER TABLE uom ADD COLUMN IF NOT EXISTS decimals integer;
ALTER TABLE uom ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE uom ADD COLUMN IF NOT EXISTS unece_code text;

-- user_branch
ALTER TABLE user_branch ADD COLUMN IF NOT EXISTS company_id uuid;

-- vat_return
ALTER TABLE vat_return ADD COLUMN IF NOT EXISTS period_label text;
ALTER TABLE vat_return ADD COLUMN IF NOT EXISTS period_start date;
ALTER TABLE vat_return ADD COLUMN IF NOT EXISTS filed_at timestamptz;
ALTER TABLE vat_return ADD COLUMN IF NOT EXISTS period_end date;
ALTER TABLE vat_return ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE vat_return ADD COLUMN IF NOT EXISTS covered_by_id uuid;

-- warehouse
ALTER TABLE warehouse ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE warehouse ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE warehouse ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE warehouse ADD COLUMN IF NOT EXISTS type text;
ALTER TABLE warehouse ADD COLUMN IF NOT EXISTS rack_enabled boolean NOT NULL DEFAULT false;
ALTER TABLE warehouse ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE warehouse ADD COLUMN IF NOT EXISTS name_ar text;
ALTER TABLE warehouse ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq');

-- year_end_close
ALTER TABLE year_end_close ADD COLUMN IF NOT EXISTS close_date date;
ALTER TABLE year_end_close ADD COLUMN IF NOT EXISTS net_result numeric DEFAULT 0;
ALTER TABLE year_end_close ADD COLUMN IF NOT EXISTS doc_count integer;
ALTER TABLE year_end_close ADD COLUMN IF NOT EXISTS notes text;
ALTER TABLE year_end_close ADD COLUMN IF NOT EXISTS closed_at timestamptz;
ALTER TABLE year_end_close ADD COLUMN IF NOT EXISTS closed_by uuid;
ALTER TABLE year_end_close ADD COLUMN IF NOT EXISTS reversed_at timestamptz;
ALTER TABLE year_end_close ADD COLUMN IF NOT EXISTS reversed_by uuid;
ALTER TABLE year_end_close ADD COLUMN IF NOT EXISTS reverse_reason text;

DO $$ BEGIN
  CREATE UNIQUE INDEX IF NOT EXISTS ux_item_barcode_barcode ON item_barcode (barcode);
EXCEPTION WHEN unique_violation THEN
  RAISE WARNING 'unique key on item_barcode not added: duplicate rows';
END $$;
DO $$ BEGIN
  CREATE UNIQUE INDEX IF NOT EXISTS ux_item_alt_code_item_id_code_supplier_id ON item_alt_code (item_id, code, supplier_id);
EXCEPTION WHEN unique_violation THEN
  RAISE WARNING 'unique key on item_alt_code not added: duplicate rows';
END $$;
DO $$ BEGIN
  CREATE UNIQUE INDEX IF NOT EXISTS ux_price_list_rate_price_list_id_item_id_uom_id_min_qty_valid_from ON price_list_rate (price_list_id, item_id, uom_id, min_qty, valid_from) NULLS NOT DISTINCT;
EXCEPTION WHEN unique_violation THEN
  RAISE WARNING 'unique key on price_list_rate not added: duplicate rows';
END $$;
DO $$ BEGIN
  CREATE UNIQUE INDEX IF NOT EXISTS ux_exception_owner_rule_company_id_category ON exception_owner_rule (company_id, category);
EXCEPTION WHEN unique_violation THEN
  RAISE WARNING 'unique key on exception_owner_rule not added: duplicate rows';
END $$;
DO $$ BEGIN
  CREATE UNIQUE INDEX IF NOT EXISTS ux_account_company_id_code ON account (company_id, code);
EXCEPTION WHEN unique_violation THEN
  RAISE WARNING 'unique key on account not added: duplicate rows';
END $$;
DO $$ BEGIN
  CREATE UNIQUE INDEX IF NOT EXISTS ux_access_policy_company_id_subject_kind_subject_id ON access_policy (company_id, subject_kind, subject_id);
EXCEPTION WHEN unique_violation THEN
  RAISE WARNING 'unique key on access_policy not added: duplicate rows';
END $$;
DO $$ BEGIN
  CREATE UNIQUE INDEX IF NOT EXISTS ux_currency_code ON currency (code);
EXCEPTION WHEN unique_violation THEN
  RAISE WARNING 'unique key on currency not added: duplicate rows';
END $$;
DO $$ BEGIN
  CREATE UNIQUE INDEX IF NOT EXISTS ux_data_scope_rule_company_id_subject_kind_subject_id_dimension ON data_scope_rule (company_id, subject_kind, subject_id, dimension);
EXCEPTION WHEN unique_violation THEN
  RAISE WARNING 'unique key on data_scope_rule not added: duplicate rows';
END $$;
DO $$ BEGIN
  CREATE UNIQUE INDEX IF NOT EXISTS ux_field_access_rule_company_id_subject_kind_subject_id_field_key ON field_access_rule (company_id, subject_kind, subject_id, field_key);
EXCEPTION WHEN unique_violation THEN
  RAISE WARNING 'unique key on field_access_rule not added: duplicate rows';
END $$;
DO $$ BEGIN
  CREATE UNIQUE INDEX IF NOT EXISTS ux_garage_job_estimate_text_garage_job_id ON garage_job_estimate_text (garage_job_id) WHERE NOT is_deleted;
EXCEPTION WHEN unique_violation THEN
  RAISE WARNING 'unique key on garage_job_estimate_text not added: duplicate rows';
END $$;

-- AccountsApi reads gl_entry rows through their document header: the doc row itself (the header columns only, so
-- later migrations stay free to change the other doc columns).
CREATE OR REPLACE VIEW doc_header AS
  SELECT id, company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, currency, is_deleted FROM doc;
