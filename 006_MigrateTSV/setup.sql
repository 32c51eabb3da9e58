-- Run once as the server's root: the databases the migrations name and the kiosk's user, who may
-- create the objects whose DEFINER is root@localhost.
CREATE DATABASE IF NOT EXISTS tsv;
CREATE DATABASE IF NOT EXISTS garvira;
CREATE USER IF NOT EXISTS 'tsv'@'localhost' IDENTIFIED BY 'tsv';
GRANT ALL PRIVILEGES ON *.* TO 'tsv'@'localhost';
