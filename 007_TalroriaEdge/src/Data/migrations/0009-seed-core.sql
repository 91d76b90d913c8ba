-- First-run seed: company ABC with its main branch, the Admin role, and one active account
-- holding the placeholder password hash AuthApi checks, so /auth/needs-setup is true on a fresh
-- install until POST /auth/setup claims the account. Nothing here is a usable credential.
INSERT INTO company (code, name)
VALUES ('ABC', 'ABC Company')
ON CONFLICT (code) DO NOTHING;

INSERT INTO branch (company_id, code, name)
SELECT c.id, 'MAIN', 'Main Branch' FROM company c WHERE c.code = 'ABC'
ON CONFLICT (company_id, code) DO NOTHING;

INSERT INTO role (name, description, is_system)
SELECT 'Admin', 'Every permission', true
WHERE NOT EXISTS (SELECT 1 FROM role WHERE name = 'Admin' AND NOT is_deleted);

INSERT INTO app_user (username, full_name, password_hash, is_active)
VALUES ('jdoe', '', '$argon2id$v=19$m=65536,t=3,p=1$ZGV2c2FsdA$ZGV2aGFzaA', true)
ON CONFLICT (username) DO NOTHING;

INSERT INTO user_role (user_id, role_id, company_id)
SELECT u.id, r.id, c.id
FROM app_user u, role r, company c
WHERE u.username = 'jdoe' AND r.name = 'Admin' AND NOT r.is_deleted AND c.code = 'ABC'
ON CONFLICT (user_id, role_id, company_id) DO NOTHING;
