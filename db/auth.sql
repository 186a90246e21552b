DROP PROCEDURE IF EXISTS SPCHAT_API_GET_AUTHKEYINFO_V5;
DROP PROCEDURE IF EXISTS SPCHAT_API_CREATE_TOKEN_V2;
DROP PROCEDURE IF EXISTS SPCHAT_API_VALIDATE_TOKEN_V3;
DROP PROCEDURE IF EXISTS SPCHAT_API_RESTRICTEDIPS_V1;

DELIMITER //

CREATE PROCEDURE SPCHAT_API_GET_AUTHKEYINFO_V5(
  IN AUTHKEY VARCHAR(255),
  IN APIMETHOD VARCHAR(255),
  IN DOMAINNAME VARCHAR(255))
BEGIN
  SELECT t.groupid AS groupid, t.teamid AS teamid, t.groupid AS usergroupid
  FROM team t
  WHERE t.authkey = AUTHKEY
    AND t.status = 1
    AND (t.domainname = '' OR t.domainname = IFNULL(DOMAINNAME, ''))
  LIMIT 1;
END //

CREATE PROCEDURE SPCHAT_API_CREATE_TOKEN_V2(
  IN teamauthkey VARCHAR(255),
  IN accesstoken VARCHAR(255),
  IN date_create DATETIME,
  IN date_expire DATETIME,
  IN hostname VARCHAR(255),
  IN transid VARCHAR(255),
  IN domainname VARCHAR(255),
  INOUT ERRORCODE INT,
  INOUT REAMININGCOUNT INT)
BEGIN
  DECLARE v_limit INT DEFAULT NULL;
  DECLARE v_used INT DEFAULT 0;

  SELECT t.daily_limit INTO v_limit
  FROM team t
  WHERE t.authkey = teamauthkey
    AND t.status = 1
    AND (t.domainname = '' OR t.domainname = IFNULL(domainname, ''))
  LIMIT 1;

  IF v_limit IS NULL THEN
    SET ERRORCODE = 1;
    SET REAMININGCOUNT = 0;
  ELSE
    INSERT INTO api_token (teamauthkey, accesstoken, date_create, date_expire, hostname, transid, domainname, status)
    VALUES (teamauthkey, accesstoken, date_create, date_expire, IFNULL(hostname, ''), IFNULL(transid, ''), IFNULL(domainname, ''), 1);

    SELECT IFNULL(MAX(u.count), 0) INTO v_used
    FROM api_usage u
    WHERE u.teamauthkey = teamauthkey AND u.usage_date = DATE(date_create);

    SET ERRORCODE = 0;
    SET REAMININGCOUNT = GREATEST(v_limit - v_used, 0);
  END IF;
END //

CREATE PROCEDURE SPCHAT_API_VALIDATE_TOKEN_V3(
  IN accesstoken VARCHAR(255),
  IN currenttime DATETIME,
  IN date_expire DATETIME,
  IN hostname VARCHAR(255),
  OUT ErrorCode INT)
BEGIN
  DECLARE v_key VARCHAR(100) DEFAULT NULL;
  DECLARE v_domain VARCHAR(250) DEFAULT '';
  DECLARE v_expire DATETIME DEFAULT NULL;
  DECLARE v_limit INT DEFAULT 1000;
  DECLARE v_used INT DEFAULT 0;

  SELECT k.teamauthkey, k.domainname, k.date_expire, IFNULL(t.daily_limit, 1000)
  INTO v_key, v_domain, v_expire, v_limit
  FROM api_token k
  LEFT JOIN team t ON t.authkey = k.teamauthkey
  WHERE k.accesstoken = accesstoken AND k.status = 1
  LIMIT 1;

  SELECT IFNULL(MAX(u.count), 0) INTO v_used
  FROM api_usage u
  WHERE u.teamauthkey = v_key AND u.usage_date = DATE(currenttime);

  IF v_key IS NULL THEN
    SET ErrorCode = 1;
  ELSEIF currenttime > v_expire THEN
    SET ErrorCode = 2;
  ELSEIF v_used >= v_limit THEN
    SET ErrorCode = 3;
  ELSE
    INSERT INTO api_usage (teamauthkey, usage_date, count)
    VALUES (v_key, DATE(currenttime), 1)
    ON DUPLICATE KEY UPDATE count = count + 1;

    UPDATE api_token k SET k.date_expire = date_expire
    WHERE k.accesstoken = accesstoken;

    SET v_used = v_used + 1;
    SET ErrorCode = 0;
  END IF;

  SELECT v_key AS teamauthkey, v_domain AS domainname, GREATEST(v_limit - v_used, 0) AS remainingcount
  FROM DUAL
  WHERE ErrorCode = 0;
END //

CREATE PROCEDURE SPCHAT_API_RESTRICTEDIPS_V1(
  IN GROUPID VARCHAR(255))
BEGIN
  SELECT m.metavalue
  FROM usergroup_meta m
  WHERE m.groupid = GROUPID AND m.metaname = 'API_RESTRICTED_IPS';
END //

DELIMITER ;
