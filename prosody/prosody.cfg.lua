-- The XMPP server for BriveNo's runs and tests: Debian's prosody on 127.0.0.1 only.
-- PROSODY_DATA (required) is a writable folder for its accounts and pid file, PROSODY_PORT the
-- client port (default 5222). With PROSODY_CERT and PROSODY_KEY set it offers STARTTLS.
run_as_root = true
pidfile = ENV_PROSODY_DATA .. "/prosody.pid"
data_path = ENV_PROSODY_DATA
certificates = ENV_PROSODY_DATA
log = { warn = "*console" }
interfaces = { "127.0.0.1" }
c2s_ports = { tonumber(ENV_PROSODY_PORT) or 5222 }
s2s_ports = {}
modules_enabled = { "saslauth", "roster", ENV_PROSODY_CERT and "tls" or nil }
modules_disabled = { "s2s", "offline" }
authentication = "internal_plain"
c2s_require_encryption = false
allow_unencrypted_plain_auth = true
ssl = { certificate = ENV_PROSODY_CERT, key = ENV_PROSODY_KEY }

VirtualHost "localhost"
