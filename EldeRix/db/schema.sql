-- EldeRix database: the tables and columns MySqlDbResource uses, with the column types its casts read
-- (INT UNSIGNED -> uint, TINYINT UNSIGNED -> byte; no TINYINT(1), which the connector reads as bool;
-- text read with a (string) cast is NOT NULL).
-- Create the database first:  CREATE DATABASE elderix CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;
SET NAMES utf8mb4;

CREATE TABLE `transmitters` (
  `id` INT UNSIGNED NOT NULL,
  `password` INT UNSIGNED NOT NULL,
  `description` VARCHAR(255) NOT NULL DEFAULT '',
  `handled` TINYINT UNSIGNED NOT NULL DEFAULT 1,
  `first_connect_datetime` DATETIME NULL,
  `lost_connect_datetime` DATETIME NULL,
  `last_message_datetime` DATETIME NULL,
  `sim_num_one` VARCHAR(32) NOT NULL DEFAULT '',
  `sim_num_two` VARCHAR(32) NOT NULL DEFAULT '',
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE `objects` (
  `id` INT UNSIGNED NOT NULL AUTO_INCREMENT,
  `object_num` INT UNSIGNED NOT NULL,
  `transmitter_id` INT UNSIGNED NOT NULL,
  `description` VARCHAR(255) NOT NULL DEFAULT '',
  `handled` TINYINT UNSIGNED NOT NULL DEFAULT 1,
  `type` TINYINT UNSIGNED NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`),
  KEY (`transmitter_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE `connections` (
  `id` INT UNSIGNED NOT NULL AUTO_INCREMENT,
  `type` TINYINT UNSIGNED NOT NULL,
  `protocol` TINYINT UNSIGNED NOT NULL,
  `protocol_version` TINYINT UNSIGNED NOT NULL DEFAULT 1,
  `enabled` TINYINT UNSIGNED NOT NULL DEFAULT 1,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE `connections_params` (
  `connection_id` INT UNSIGNED NOT NULL,
  `params` TEXT NOT NULL,
  PRIMARY KEY (`connection_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE `events` (
  `id` INT UNSIGNED NOT NULL AUTO_INCREMENT,
  `object_id` INT UNSIGNED NOT NULL,
  `connection_id` INT UNSIGNED NOT NULL,
  `event_datetime` DATETIME NOT NULL,
  `receive_datetime` DATETIME NOT NULL,
  `event_attribute` TINYINT UNSIGNED NOT NULL,
  `event_code` INT UNSIGNED NOT NULL,
  `section_number` TINYINT UNSIGNED NOT NULL,
  `zone_number` TINYINT UNSIGNED NOT NULL,
  PRIMARY KEY (`id`),
  KEY (`object_id`),
  KEY (`receive_datetime`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- One forwarding record per event and target connection (the upsert in InsertTranslatedEvent).
CREATE TABLE `translated_events` (
  `event_id` INT UNSIGNED NOT NULL,
  `translated_datetime` DATETIME NOT NULL,
  `status` TINYINT UNSIGNED NOT NULL,
  `connection_id` INT UNSIGNED NOT NULL,
  PRIMARY KEY (`event_id`, `connection_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE `translations_configurations` (
  `object_id` INT UNSIGNED NOT NULL,
  `connection_id` INT UNSIGNED NOT NULL,
  PRIMARY KEY (`object_id`, `connection_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE `macroscop_translations` (
  `object_id` INT UNSIGNED NOT NULL,
  `connection_id` INT UNSIGNED NOT NULL DEFAULT 0,
  `workplace_id` INT UNSIGNED NOT NULL DEFAULT 0,
  `duplication_workplace_id` INT UNSIGNED NOT NULL DEFAULT 0,
  `reserve_workplace_id` INT UNSIGNED NOT NULL DEFAULT 0,
  `profile_id` VARCHAR(64) NOT NULL DEFAULT '',
  PRIMARY KEY (`object_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE `events_groups` (
  `id` INT UNSIGNED NOT NULL,
  `name` VARCHAR(255) NOT NULL,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- groups_id: comma-separated events_groups ids.
CREATE TABLE `events_descriptions` (
  `id` INT UNSIGNED NOT NULL AUTO_INCREMENT,
  `protocol_number` TINYINT UNSIGNED NOT NULL,
  `code` INT UNSIGNED NOT NULL,
  `attribute` INT UNSIGNED NOT NULL,
  `description` VARCHAR(255) NOT NULL,
  `color` VARCHAR(32) NOT NULL,
  `groups_id` VARCHAR(255) NOT NULL DEFAULT '',
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- permissions: the '+'/'-' string of TordeMex UserPermissions. The first user is added at the end of this file.
CREATE TABLE `users` (
  `id` INT UNSIGNED NOT NULL AUTO_INCREMENT,
  `login` VARCHAR(64) NOT NULL,
  `password` VARCHAR(255) NOT NULL DEFAULT '',
  `permissions` VARCHAR(64) NOT NULL,
  PRIMARY KEY (`id`),
  UNIQUE KEY (`login`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Event groups: nothing in the program writes them.
INSERT INTO `events_groups` (`id`, `name`) VALUES
  (1, 'Пожарные тревоги'),
  (2, 'Тревоги'),
  (3, 'Неисправности'),
  (4, 'Постановка/снятие'),
  (5, 'Связь с объектом');

-- First user, all 18 permissions: login admin, password admin. users.password holds the lowercase hex
-- SHA-256 of the UTF-8 text "login:password" (= SHA2(CONCAT('admin', ':', 'admin'), 256)).
INSERT INTO `users` (`login`, `password`, `permissions`) VALUES
  ('admin', '8da193366e1554c08b2870c50f737b9587c3372b656151c4a96028af26f51334', '++++++++++++++++++');
