CREATE DATABASE IF NOT EXISTS garronor CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
CREATE USER IF NOT EXISTS 'garronor'@'localhost' IDENTIFIED BY 'garronor';
CREATE USER IF NOT EXISTS 'garronor'@'127.0.0.1' IDENTIFIED BY 'garronor';
GRANT ALL PRIVILEGES ON garronor.* TO 'garronor'@'localhost';
GRANT ALL PRIVILEGES ON garronor.* TO 'garronor'@'127.0.0.1';
FLUSH PRIVILEGES;
