-- The hotel's tables that the program reads; fill in the rows for your hotel.
CREATE TABLE server_status (
  server_ver VARCHAR(64) NOT NULL,
  users_online INT NOT NULL DEFAULT 0,
  status INT NOT NULL DEFAULT 1
);
INSERT INTO server_status (server_ver, users_online, status) VALUES ('Holo Emulator', 0, 1);

CREATE TABLE cms_settings (
  variable VARCHAR(64) NOT NULL PRIMARY KEY,
  value VARCHAR(255) NOT NULL
);
INSERT INTO cms_settings (variable, value) VALUES ('cms_url', 'http://localhost'), ('cms_name', 'Holo Hotel');
