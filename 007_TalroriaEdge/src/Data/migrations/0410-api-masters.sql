-- Api (item, party, garage and stock masters):
-- tables the Api handlers read and write and no earlier migration creates. Columns are the ones their SQL names;
-- types follow the names, casts and C# parameters (ids uuid, amounts numeric, *_at timestamptz,
-- *_date date, flags boolean, anything else text). A unique index stands where an ON CONFLICT names its columns.


-- bom_header: Api/BomApi.cs, Api/ProductionApi.cs, Api/ProductionApi.2.cs.
CREATE TABLE IF NOT EXISTS bom_header (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  item_id uuid,
  uom_id uuid,
  qty_per_batch numeric DEFAULT 0,
  is_active boolean NOT NULL DEFAULT true,
  notes text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_bom_header_company_id_item_id ON bom_header (company_id, item_id);

-- bom_line: Api/BomApi.cs, Api/ProductionApi.cs, Api/ProductionApi.2.cs.
CREATE TABLE IF NOT EXISTS bom_line (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  item_id uuid,
  uom_id uuid,
  qty numeric DEFAULT 0,
  bom_id uuid,
  line_no integer,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_bom_line_bom_id_line_no ON bom_line (bom_id, line_no);

-- custom_field: Api/CustomFieldsApi.cs, Api/CustomFieldsApi.2.cs, Api/DocsApi.15.cs.
CREATE TABLE IF NOT EXISTS custom_field (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  field_key text,
  scope text,
  scope_key text,
  is_active boolean NOT NULL DEFAULT true,
  label text,
  label_ar text,
  data_type text,
  options jsonb,
  help_text text,
  is_required boolean NOT NULL DEFAULT false,
  show_on_form boolean NOT NULL DEFAULT false,
  sort_order integer,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- garage_approval_link: Api/Garage/GarageApprovalLinks.cs.
CREATE TABLE IF NOT EXISTS garage_approval_link (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  garage_job_id uuid,
  revision_no integer,
  status text,
  expires_at timestamptz,
  used_at timestamptz,
  revoked_at timestamptz,
  channel text,
  approver_name text,
  revoked_by uuid,
  revision_id uuid,
  token_hash text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  created_by uuid,
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_garage_approval_link_token ON garage_approval_link (token_hash);

-- garage_doc_type: Api/Garage/GarageOwnerDocsApi.cs.
CREATE TABLE IF NOT EXISTS garage_doc_type (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  owner_kind text,
  code text,
  name text,
  name_ar text,
  lead_days integer,
  needs_expiry boolean NOT NULL DEFAULT false,
  sort_order integer,
  is_builtin boolean NOT NULL DEFAULT false,
  is_active boolean NOT NULL DEFAULT true,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid,
  row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq')
);

-- garage_owner_doc: Api/Garage/GarageOwnerDocsApi.cs.
CREATE TABLE IF NOT EXISTS garage_owner_doc (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  uploaded_by uuid,
  owner_kind text,
  owner_id uuid,
  doc_type text,
  doc_no text,
  issued_on date,
  expires_on date,
  remind_days integer,
  filename text,
  mime text,
  bytes bytea,
  notes text,
  uploaded_at timestamptz NOT NULL DEFAULT now(),
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid,
  row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq')
);

-- garage_party_ids: Api/Garage/GaragePartyIdsApi.cs, Api/Garage/GarageCustomersApi.cs.
CREATE TABLE IF NOT EXISTS garage_party_ids (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  party_id uuid,
  driving_licence_expiry date,
  passport_expiry date,
  signatory_eid_expiry date,
  ct_trn text,
  licence_authority text,
  driving_licence_no text,
  nationality text,
  passport_no text,
  signatory_name text,
  signatory_eid text,
  bank_account_name text,
  short_name text,
  claims_contact_name text,
  claims_contact_phone text,
  claims_contact_email text,
  claims_contact_whatsapp boolean NOT NULL DEFAULT false,
  claim_email text,
  claim_portal_url text,
  pay_days integer,
  notes text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_garage_party_ids_party_id ON garage_party_ids (party_id) WHERE NOT is_deleted;

-- garage_vehicle_make: Api/Garage/GarageVehicleCatalogue.cs.
CREATE TABLE IF NOT EXISTS garage_vehicle_make (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  name text,
  name_ar text,
  country text,
  is_custom boolean NOT NULL DEFAULT false,
  is_active boolean NOT NULL DEFAULT true,
  sort_order integer,
  name_key text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_garage_vehicle_make_name_key ON garage_vehicle_make (name_key);

-- garage_vehicle_model: Api/Garage/GarageVehicleCatalogue.cs.
CREATE TABLE IF NOT EXISTS garage_vehicle_model (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  make_id uuid,
  name text,
  name_ar text,
  body_type text,
  year_from integer,
  year_to integer,
  is_custom boolean NOT NULL DEFAULT false,
  is_active boolean NOT NULL DEFAULT true,
  sort_order integer,
  name_key text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_garage_vehicle_model_make_id_name_key ON garage_vehicle_model (make_id, name_key);

-- item_alt_product: Api/ItemsApi.4.cs, Api/ItemsApi.2.cs, Api/ItemsApi.4.2.cs.
CREATE TABLE IF NOT EXISTS item_alt_product (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  item_id uuid,
  alt_item_id uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_item_alt_product_item_id_alt_item_id ON item_alt_product (item_id, alt_item_id);

-- item_category: Api/ReportsApi.7.2.cs, Api/ReportsApi.8.cs, Api/ReportsApi.5.cs.
CREATE TABLE IF NOT EXISTS item_category (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  code text,
  name text,
  name_ar text,
  pos_tile_color text,
  display_order integer,
  show_in_pos boolean NOT NULL DEFAULT false,
  is_active boolean NOT NULL DEFAULT true,
  parent_id uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid,
  row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq')
);

-- item_component: Api/BundleComponents.cs.
CREATE TABLE IF NOT EXISTS item_component (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  component_item_id uuid,
  qty numeric DEFAULT 0,
  uom_id uuid,
  factor numeric DEFAULT 0,
  print_on_invoice boolean NOT NULL DEFAULT false,
  bundle_item_id uuid,
  line_no integer,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- item_image: Api/ItemImagesApi.cs, Api/LabelDataApi.cs, Api/LabelDataApi.2.cs.
CREATE TABLE IF NOT EXISTS item_image (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  item_id uuid,
  thumb bytea,
  position integer,
  content bytea,
  width numeric DEFAULT 0,
  height integer,
  byte_size integer,
  content_sha256 text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- item_supplier: Api/ItemTabsApi.cs, Api/ReportsApi.11.cs.
CREATE TABLE IF NOT EXISTS item_supplier (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  party_id uuid,
  price numeric DEFAULT 0,
  item_id uuid,
  is_preferred boolean NOT NULL DEFAULT false,
  supplier_item_code text,
  lead_time_days integer,
  min_order_qty numeric DEFAULT 0,
  notes text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- item_uom: Api/ItemsApi.4.cs, Api/ProjectReadinessApi.3.cs, Api/ItemsApi.3.2.cs.
CREATE TABLE IF NOT EXISTS item_uom (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  item_id uuid,
  uom_id uuid,
  factor numeric DEFAULT 0,
  barcode_able boolean NOT NULL DEFAULT false,
  is_sales_default boolean NOT NULL DEFAULT false,
  is_purchase_default boolean NOT NULL DEFAULT false,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_item_uom_item_id_uom_id ON item_uom (item_id, uom_id);

-- master_code_rule: Api/MasterCodes.cs, Api/MasterCodesApi.cs.
CREATE TABLE IF NOT EXISTS master_code_rule (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  mode text,
  prefix text,
  separator text,
  pad integer,
  suffix text,
  include_branch boolean NOT NULL DEFAULT false,
  period_kind text,
  period_key text,
  next_no bigint DEFAULT 1,
  allow_import_codes boolean NOT NULL DEFAULT false,
  master_type text,
  last_used text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_master_code_rule_company_type ON master_code_rule (company_id, master_type);

-- party_contact: Api/PartyContacts.cs.
CREATE TABLE IF NOT EXISTS party_contact (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  name text,
  designation text,
  phone text,
  email text,
  is_primary boolean NOT NULL DEFAULT false,
  party_id uuid,
  sort_no integer,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- rack: Api/WarehousesApi.cs, Api/SerialsApi.cs, Api/SerialsApi.2.cs.
CREATE TABLE IF NOT EXISTS rack (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  code text,
  warehouse_id uuid,
  is_active boolean NOT NULL DEFAULT true,
  description text,
  capacity_note text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
