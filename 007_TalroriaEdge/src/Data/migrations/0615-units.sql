-- The units the garage seeder's service items are counted in: pieces, and hours for labour and
-- diagnosis (GarageSeeder joins uom on PCS and HR). A unit already present is left alone.
INSERT INTO uom (code, name, allow_decimals, decimals, is_active)
SELECT u.code, u.name, u.allow_decimals, u.decimals, true
FROM (VALUES ('PCS', 'Pieces', false, 0), ('HR', 'Hours', true, 2)) AS u(code, name, allow_decimals, decimals)
WHERE NOT EXISTS (SELECT 1 FROM uom x WHERE upper(x.code) = u.code AND NOT x.is_deleted);
