-- Columns the garage job and report SQL reads and no earlier migration creates.
-- The job board orders a job's hold notes by (acted_at, row_version).
ALTER TABLE doc_workflow_history ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq');

-- The vehicle catalogue (Api/Garage/GarageVehicleCatalogue.cs) inserts a make/model by name only and finds it
-- again by name_key = lower(btrim(name)) under ON CONFLICT (name_key) / (make_id, name_key): the key is derived
-- from the name, so a plain column left NULL by 0410 becomes a stored generated column (its unique index follows).
DO $$
BEGIN
  IF EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name = 'garage_vehicle_make'
             AND column_name = 'name_key' AND is_generated = 'NEVER') THEN
    ALTER TABLE garage_vehicle_make DROP COLUMN name_key;
    ALTER TABLE garage_vehicle_make ADD COLUMN name_key text GENERATED ALWAYS AS (lower(btrim(name))) STORED;
  END IF;
  IF EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name = 'garage_vehicle_model'
             AND column_name = 'name_key' AND is_generated = 'NEVER') THEN
    ALTER TABLE garage_vehicle_model DROP COLUMN name_key;
    ALTER TABLE garage_vehicle_model ADD COLUMN name_key text GENERATED ALWAYS AS (lower(btrim(name))) STORED;
  END IF;
END $$;
CREATE UNIQUE INDEX IF NOT EXISTS ux_garage_vehicle_make_name_key ON garage_vehicle_make (name_key);
CREATE UNIQUE INDEX IF NOT EXISTS ux_garage_vehicle_model_make_id_name_key ON garage_vehicle_model (make_id, name_key);
